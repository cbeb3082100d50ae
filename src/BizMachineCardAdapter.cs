/*
 * Presents one station on a MachineCardViewModel. The constructor picks the chart parameter from
 * the settings, Bind resets the card to idle, and BizBase then calls the start, data, end and
 * error updates as a cycle progresses. Each view-model change goes through
 * UIThreadHelper.InvokeAsync and does nothing until Bind has supplied a view model. End updates
 * show a result, wait, and then return the card to idle with the chart emptied.
 */
using System.Collections.ObjectModel;
using SolleRa.WpfModule.Controls.Utils;
using SolleRa.WpfModule.Controls.ViewModels;

namespace Module.Biz;

/// <summary>
/// MachineCardViewModel 的 UI 更新器
/// </summary>
public class BizMachineCardAdapter : IBizViewModelAdapter
{
    private readonly BizSettingsBase _settings;
    private MachineCardViewModel? _machineCardViewModel;
    private string? _chartPropertyName;
    private NLog.ILogger _logger = NLog.LogManager.GetCurrentClassLogger();

    /// <summary>
    /// 初始化 MachineCardViewModel 更新器
    /// </summary>
    public BizMachineCardAdapter(BizSettingsBase settings)
    {
        _settings = settings;

        //设置图表属性
        var chartConfig = _settings.ParamConfigs.Values.FirstOrDefault(p => p.IsShowPlot);
        // Only the first parameter enumerated with IsShowPlot feeds the chart; other flagged
        // parameters are not plotted.
        if (chartConfig != null)
        {
            _chartPropertyName = chartConfig.PropertyName;
        }
    }

    /// <summary>
    /// 绑定 MachineCardViewModel
    /// </summary>
    public void Bind(MachineCardViewModel vm)
    {
        _machineCardViewModel = vm;

        //初始化机台信息
        _machineCardViewModel.MachineName = _settings.Name;

        //初始化状态
        _machineCardViewModel.Status = MachineStatus.Idle;
        _machineCardViewModel.StatusText = "待机";
        _machineCardViewModel.PartNumber = "-";

        //图表控制
        if (_chartPropertyName != null)
        {
            // Each Bind creates a fresh collection, and ResetStatusAsync clears it at the end of
            // each cycle.
            _machineCardViewModel.IsChartVisible = true;
            _machineCardViewModel.ChartData = new ObservableCollection<double>();
        }
        else
        {
            _machineCardViewModel.IsChartVisible = false;
        }
    }

    /// <summary>
    /// 更新监测开始状态
    /// </summary>
    /// <param name="vin"></param>
    /// <param name="title"></param>
    public async Task UpdateStartStatusAsync(string vin, string title)
    {
        await UIThreadHelper.InvokeAsync(() =>
        {
            if (_machineCardViewModel == null) return;
            _machineCardViewModel.PartNumber = vin;
            _machineCardViewModel.MachineName = title;
            _machineCardViewModel.Status = MachineStatus.Processing;
            _machineCardViewModel.StatusText = "检测中...";
        });
    }

    /// <summary>
    /// 更新数据显示
    /// </summary>
    public async Task UpdateDataDisplayAsync(
        Dictionary<string, object> nodeDict,
        Dictionary<string, object> values)
    {
        // nodeDict maps property name to node title and values maps node title to reading, so each
        // reading is found through its title.
        await UIThreadHelper.InvokeAsync(() =>
        {
            if (_machineCardViewModel == null) return;
            // 更新图表
            if (_chartPropertyName != null && nodeDict.ContainsKey(_chartPropertyName))
            {
                var chartNodeTitle = nodeDict[_chartPropertyName];
                if (values.TryGetValue(chartNodeTitle.ToString(), out var chartValue))
                {
                    // A reading whose text is not a number, such as "-" or null, adds no chart
                    // point; a reading of 12.5 adds 12.5.
                    if (double.TryParse(chartValue?.ToString(), out var doubleValue))
                    {
                        _machineCardViewModel.AddChartPoint(doubleValue);
                    }
                }
            }

            // 更新指标
            _machineCardViewModel.Metrics.Clear();
            // Metrics are rebuilt from scratch for each sample; a property whose title is absent
            // from values gets no row, while a null reading shows "-".
            foreach (var node in nodeDict) //node.Key：参数属性名，node.Value：节点名称
            {
                if (values.TryGetValue(node.Value.ToString(), out var value)) //根据节点名称读取PLC点位示数
                {
                    _machineCardViewModel.Metrics.Add(new MetricItem
                    {
                        Label = node.Key,
                        Value = value?.ToString() ?? "-"
                    });
                }
            }
        });
    }

    /// <summary>
    /// 更新监测结束状态（通过）
    /// </summary>
    public async Task UpdateEndStatusSuccessAsync()
    {
        await UIThreadHelper.InvokeAsync(() =>
        {
            if (_machineCardViewModel == null) return;
            _machineCardViewModel.Status = MachineStatus.Completed;
            _machineCardViewModel.StatusText = "检测通过";
        });

        // 延迟后恢复状态
        await Task.Delay(2000);
        // Runs only after the 2 s delay, so callers awaiting the end update wait that long as
        // well.
        await ResetStatusAsync();
    }

    /// <summary>
    /// 更新监测结束状态（失败）
    /// </summary>
    public async Task UpdateEndStatusFailureAsync(string errorMessage = "")
    {
        await UIThreadHelper.InvokeAsync(() =>
        {
            if (_machineCardViewModel == null) return;
            _machineCardViewModel.Status = MachineStatus.Failure;
            _machineCardViewModel.StatusText = "检测失败";

            // 设置错误信息
            if (!string.IsNullOrEmpty(errorMessage))
            {
                _machineCardViewModel.ErrorMessage = errorMessage;
            }
        });

        // 延迟后恢复状态
        await Task.Delay(3000);
        await ResetStatusAsync();
    }

    /// <summary>
    /// Always routes to the passed display, which shows for 2 s before the reset.
    /// </summary>
    public async Task UpdateEndStatusAsync()
    {
        await UpdateEndStatusSuccessAsync();
    }

    /// <summary>
    /// 复位状态到待机
    /// </summary>
    private async Task ResetStatusAsync()
    {
        await UIThreadHelper.InvokeAsync(() =>
        {
            if (_machineCardViewModel == null) return;
            _machineCardViewModel.Status = MachineStatus.Idle;
            _machineCardViewModel.StatusText = "待机";
            _machineCardViewModel.PartNumber = "-";
            // Clears the failure message along with status and part number, so a message set by
            // SetErrorStatusAsync stays until the next reset.
            _machineCardViewModel.ErrorMessage = string.Empty;

            // 清理图表数据
            if (_machineCardViewModel.ChartData != null)
            {
                _machineCardViewModel.ChartData.Clear();
            }
        });
    }

    public void SetErrorStatus()
    {
        // Blocks the calling thread until the UI update has completed, because the interface
        // member it implements is synchronous.
        SetErrorStatusAsync("系统错误").Wait();
    }

    /// <summary>
    /// 设置错误状态
    /// </summary>
    /// <param name="errorMessage">错误信息</param>
    public async Task SetErrorStatusAsync(string errorMessage = "系统错误")
    {
        await UIThreadHelper.InvokeAsync(() =>
        {
            if (_machineCardViewModel == null) return;
            _machineCardViewModel.Status = MachineStatus.Failure;
            _machineCardViewModel.StatusText = "错误";
            _machineCardViewModel.ErrorMessage = errorMessage;
        });
    }
}
