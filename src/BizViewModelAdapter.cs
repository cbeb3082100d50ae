/*
 * Feeds one station's progress into a MonitorBlockViewModel. Bind captures the view model and
 * shows the station idle under its configured name. The start, data and end updates then move it
 * to processing, refill its readings and mark it completed, while SetErrorStatus marks it failed.
 * Every update runs through UIThreadHelper.InvokeAsync and is dropped until Bind has been called.
 * Readings are found by chaining two dictionaries: parameter property name to node name, then node
 * name to the PLC value.
 */
using SolleRa.WpfModule.Controls.Utils;
using SolleRa.WpfModule.Controls.ViewModels;

namespace Module.Biz;

/// <summary>
/// MonitorBlockViewModel 的 UI 更新器
/// </summary>
public class BizViewModelAdapter : IBizViewModelAdapter
{
    /// <summary>
    /// Supplies the station name shown on Bind and the parameter list that decides which readings
    /// are displayed.
    /// </summary>
    private readonly BizSettingsBase _settings;
    private MonitorBlockViewModel? _monitorBlockViewModel;

    /// <summary>
    /// 初始化 MonitorBlockViewModel 更新器
    /// </summary>
    public BizViewModelAdapter(BizSettingsBase settings)
    {
        _settings = settings;
    }

    /// <summary>
    /// 绑定 MonitorBlockViewModel
    /// </summary>
    public void Bind(MonitorBlockViewModel vm)
    {
        _monitorBlockViewModel = vm;

        //初始化机台信息与状态
        _monitorBlockViewModel.Title = _settings.Name;
        _monitorBlockViewModel.Status = MachineStatus.Idle;
        _monitorBlockViewModel.StatusText = "待机";
        _monitorBlockViewModel.PartNumber = "-";
    }

    /// <summary>
    /// 更新监测开始状态
    /// </summary>
    public async Task UpdateStartStatusAsync(string vin, string title)
    {
        await UIThreadHelper.InvokeAsync(() =>
        {
            if (_monitorBlockViewModel == null) return;
            _monitorBlockViewModel.PartNumber = vin;
            // Replaces the station name set in Bind with the title the caller passes.
            _monitorBlockViewModel.Title = title;
            _monitorBlockViewModel.Status = MachineStatus.Processing;
            _monitorBlockViewModel.StatusText = "检测中...";
        });
    }

    /// <summary>
    /// 更新数据显示（仅显示 IsShowLabel 的参数，超出范围时报警）
    /// </summary>
    public async Task UpdateDataDisplayAsync(
        Dictionary<string, object> nodeDict,
        Dictionary<string, object> values)
    {
        await UIThreadHelper.InvokeAsync(() =>
        {
            if (_monitorBlockViewModel == null) return;
            // The list is rebuilt on every call, so a parameter missing from either dictionary
            // disappears instead of keeping its last value.
            _monitorBlockViewModel.Items.Clear();
            foreach (var param in _settings.ParamConfigs.Values.Where(p => p.IsShowLabel))
            {
                //nodeDict：参数属性名 -> 节点名称，values：节点名称 -> PLC点位示数
                if (!nodeDict.TryGetValue(param.PropertyName, out var title)) continue;
                if (!values.TryGetValue(title.ToString()!, out var value)) continue;

                //范围 (0, 0) 表示未设置
                var (min, max) = param.Range;
                // Alarms only for a set range, a value that parses as a double and a value outside
                // the inclusive bounds: with range (10, 20), 25 alarms, 20 does not, and a
                // non-numeric value never does.
                var isAlarm = (min, max) != (0, 0)
                    && double.TryParse(value?.ToString(), out var doubleValue)
                    && (doubleValue < min || doubleValue > max);

                // The unit is appended without a space, so 25 with unit "A" shows "25A", and a
                // null value shows "-A".
                _monitorBlockViewModel.Items.Add(new MonitorItem
                {
                    Label = param.Name,
                    Value = (value?.ToString() ?? "-") + param.Unit,
                    IsAlarm = isAlarm
                });
            }
        });
    }

    /// <summary>
    /// 更新监测结束状态（通过）
    /// </summary>
    public async Task UpdateEndStatusAsync()
    {
        await UIThreadHelper.InvokeAsync(() =>
        {
            if (_monitorBlockViewModel == null) return;
            _monitorBlockViewModel.Status = MachineStatus.Completed;
            _monitorBlockViewModel.StatusText = "检测通过";
        });
    }

    /// <summary>
    /// 设置错误状态
    /// </summary>
    public void SetErrorStatus()
    {
        // This method returns void, so it blocks on the update with Wait and returns only after
        // the view model has been changed.
        UIThreadHelper.InvokeAsync(() =>
        {
            if (_monitorBlockViewModel == null) return;
            _monitorBlockViewModel.Status = MachineStatus.Failure;
            _monitorBlockViewModel.StatusText = "错误";
            _monitorBlockViewModel.ErrorMessage = "系统错误";
        }).Wait();
    }
}
