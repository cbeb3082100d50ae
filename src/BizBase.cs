/*
 * Drives one PLC-monitored station through part cycles. The constructor resolves the station's PLC
 * from the shared config. Bind attaches a UI adapter, validates the start, end, part-code and
 * optional feedback nodes, and registers watchers on them; nothing is watched until Bind is
 * called. A part-code change stores the cleaned code in Vin, and a true start signal sets
 * _isRunning and saves product and process rows. While running, data is collected by a timer or a
 * trigger node, shown in the UI and raised through OnDataReceived, which Bind turns into a saved
 * T. A true end signal clears _isRunning and closes the process.
 */
using Biz.Process.Repositories;
using Biz.Product.Repositories;
using Core.Utils;
using SolleRa.WpfModule.Data.Repositories;
using SolleRa.WpfModule.Data.Models;
using SolleRa.Events;
using NLog;
using System.Reflection;
using SolleRa.WpfModule.Controls.ViewModels;
using System.Windows.Controls;
using SolleRa.Config;
using SolleRa.S7;
using SolleRa.Sugar;
using Alarm;

namespace Module.Biz;

/// <summary>
/// T needs a parameterless constructor because each collected sample is created as a new T in the
/// Bind handlers.
/// </summary>
public class BizBase<T>
    where T : BizRecordBase, new()
{
    //配置
    private S7PlcConfig _plcConfig;
    private readonly Sugar? _sugar;
    private readonly BizSettingsBase _settings;

    //数据存储
    private ProductRepository _productRepository;
    private ProcessRepository _processRepository;
    private BizRepositoryBase<T> _bizRepository;

    //UI适配器
    private IBizViewModelAdapter? _viewModelAdapter;

    //流程数据
    private int _processId;
    /// <summary>
    /// Shared by the start and end handlers and the collection callbacks: true only between an
    /// accepted start signal and the next accepted end signal, and both collection modes drop their
    /// ticks while it is false.
    /// </summary>
    private bool _isRunning = false;

    //节点驱动
    private System.Threading.Timer? _cycleTimer;

    //属性
    private S7Plc Plc => _plcConfig?.GetPlc();
    public string Title => _settings.Name;
    private readonly ILogger _logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// 零件码
    /// </summary>
    public string Vin { get; private set; } = string.Empty;

    //信号
    //返回采集数据
    public Action<Dictionary<string, object>>? OnDataReceived;
    //返回产品VIN
    public Action<string>? OnVinReceived;
    //返回产品VIN
    public Action<string>? OnStart;
    //返回产品VIN
    public Action<string>? OnEnd;

    /// <summary>
    /// Starts as a Lazy whose value is never read; ValidateAndGetPlcNodes replaces it with an
    /// already created one after a successful lookup, so IsValueCreated acts as the validated flag
    /// and a failed validation is retried on the next call.
    /// </summary>
    private Lazy<(S7PlcNode startNode, S7PlcNode endNode, S7PlcNode vinNode, S7PlcNode? feedbackNode)?> _plcNodesCache = new(() => null);

    /// <summary>
    /// 绑定MonitorBlockViewModel
    /// </summary>
    /// <param name="vm">MonitorBlockViewModel实例</param>
    public void Bind(MonitorBlockViewModel vm)
    {
        var adapter = new BizViewModelAdapter(_settings);
        adapter.Bind(vm);
        _viewModelAdapter = adapter;

        InitWatcher();
        // Each Bind call appends another handler; each sample becomes a new T filled from the
        // property-name keyed dictionary and is handed to the repository without awaiting the
        // save.
        OnDataReceived += v =>
        {
            var item = new T();
            FastMapper.Map(item, v);
            _bizRepository.AddRecordAsync(item);
        };
    }

    /// <summary>
    /// 绑定MachineCardViewModel
    /// </summary>
    /// <param name="vm">MachineCardViewModel实例</param>
    public void Bind(MachineCardViewModel vm)
    {
        var adapter = new BizMachineCardAdapter(_settings);
        adapter.Bind(vm);
        _viewModelAdapter = adapter;

        InitWatcher();
        OnDataReceived += v =>
        {
            var item = new T();
            FastMapper.Map(item, v);
            _bizRepository.AddRecordAsync(item);
        };
    }

    /// <summary>
    /// 初始化PLC配置
    /// </summary>
    public BizBase(Sugar sugar, BizSettingsBase settings)
    {
        _settings = settings;
        _sugar = sugar;
        _processRepository = new ProcessRepository(sugar);
        _productRepository = new ProductRepository(sugar);
        _bizRepository = new BizRepositoryBase<T>(sugar);

        LoadPlcSettings();
    }

    /// <summary>
    /// Runs from the constructor, so an empty PLC list or an unknown TargetPlc makes construction
    /// itself throw, before any Bind.
    /// </summary>
    private void LoadPlcSettings()
    {
        var targetPlc = _settings.TargetPlc;
        var plcSettings = ConfigManager.Instance.GetPlcSettings();
        if (plcSettings == null || plcSettings.Configs.Count == 0)
        {
            _logger.Error("未找到任何PLC配置");
            throw new Exception("未找到任何PLC配置");
        }

        var plc = plcSettings.Get(targetPlc);
        if (plc == null)
        {
            _logger.Error("未找到PLC配置，TargetPlc={0}", targetPlc);
            throw new Exception("未找到PLC配置");
        }

        _plcConfig = plc;
    }

    /// <summary>
    /// 验证并获取PLC节点配置
    /// </summary>
    /// <returns>验证成功的PLC节点配置</returns>
    /// <exception cref="Exception">当配置验证失败时抛出异常</exception>
    private (S7PlcNode startNode, S7PlcNode endNode, S7PlcNode vinNode, S7PlcNode? feedbackNode) ValidateAndGetPlcNodes()
    {
        if (_plcNodesCache != null && _plcNodesCache.IsValueCreated)
        {
            return _plcNodesCache.Value!.Value;
        }

        // Start, end and part-code nodes are mandatory; the first missing key is logged and
        // thrown, and the cache stays unset.
        var startNode = _plcConfig.GetNode(_settings.StartNodeKey);
        if (startNode == null)
        {
            _logger.Error("未找到PLC节点配置，Key: " + _settings.StartNodeKey);
            throw new Exception("未找到PLC节点配置，Key: " + _settings.StartNodeKey);
        }

        var endNode = _plcConfig.GetNode(_settings.EndNodeKey);
        if (endNode == null)
        {
            _logger.Error("未找到PLC节点配置, Key: " + _settings.EndNodeKey);
            throw new Exception("未找到PLC节点配置, Key: " + _settings.EndNodeKey);
        }

        var vinNode = _plcConfig.GetNode(_settings.VinNodeKey);
        if (vinNode == null)
        {
            _logger.Error("未找到PLC节点配置, Key: " + _settings.VinNodeKey);
            throw new Exception("未找到PLC节点配置, Key: " + _settings.VinNodeKey);
        }

        //零件码反馈节点允许为空
        S7PlcNode? feedbackNode = null;
        // An empty key means no feedback is written, but a non-empty key that does not resolve
        // fails validation just like a missing start node.
        if (!string.IsNullOrEmpty(_settings.VinFeedbackNodeKey))
        {
            feedbackNode = _plcConfig.GetNode(_settings.VinFeedbackNodeKey);
            if (feedbackNode == null)
            {
                _logger.Error("未找到PLC节点配置, Key: " + _settings.VinFeedbackNodeKey);
                throw new Exception("未找到PLC节点配置, Key: " + _settings.VinFeedbackNodeKey);
            }
        }

        // 缓存结果
        _plcNodesCache = new Lazy<(S7PlcNode startNode, S7PlcNode endNode, S7PlcNode vinNode, S7PlcNode? feedbackNode)?>(
            () => (startNode, endNode, vinNode, feedbackNode));

        // Reading Value here creates it, which makes the IsValueCreated check above succeed on
        // later calls.
        return _plcNodesCache.Value!.Value;
    }

    /// <summary>
    /// 配置文件更新时，重新初始化监听器不触发原先的监听器，手工取消监听
    /// </summary>
    private void InitWatcher()
    {
        // 验证PLC节点配置，避免程序闪退
        var nodes = ValidateAndGetPlcNodes();
        // Validation runs before this try, so a missing node throws out to the Bind caller; only
        // errors while registering watches or starting a collection mode are caught here, and any
        // watches already registered stay in place.
        try
        {
            //开始节点监听
            Plc.Watch(nodes.startNode, value => HandleStart(value));

            //结束节点监听
            Plc.Watch(nodes.endNode, value => HandleEnd(value));

            //零件码相关监听
            Plc.Watch(nodes.vinNode, value => HandleVin(value, _settings, nodes.feedbackNode));

            // A TriggerMode other than Cycle or Node registers no collection, so start and end are
            // still tracked but no data is read.
            if (_settings.TriggerMode == TriggerMode.Cycle)
            {
                _logger.Debug($"{Title}使用循环采集模式，采集周期: {_settings.TriggerCycle}ms");

                //周期性产品数据采集
                InitCycleReadMode();
            }
            else if (_settings.TriggerMode == TriggerMode.Node)
            {
                _logger.Debug($"{Title}使用触发式采集模式，触发节点: {_settings.TriggerNodeKey}");

                //触发式产品数据采集
                InitTriggerReadMode();
            }

            _logger.Debug($"{Title}开始监听PLC信号");
        }
        catch (Exception ex)
        {
            _logger.Error(ex, $"{Title}PLC节点验证失败，停止初始化PLC监听");
            return;
        }
    }

    /// <summary>
    /// Runs on every change of the part-code node; null or empty values are ignored and leave the
    /// previous Vin in place.
    /// </summary>
    private void HandleVin(
        object value,
        BizSettingsBase settings,
        S7PlcNode? feedbackNode = null)
    {
        if (value == null) return;
        var vin = value.ToString();
        if (string.IsNullOrEmpty(vin)) return;

        var machineName = settings.Name;
        _logger.Debug(machineName + "读取零件码" + vin);

        //广播零件码
        try
        {
            // Published under the station name with the raw, uncleaned value; a failure is only
            // logged and does not stop the feedback write or the Vin update below.
            EventCenter.Instance.Publish(machineName, vin);
            _logger.Info(machineName + "接收到零件码，广播扫码事件，零件码：" + vin);
        }
        catch (Exception e)
        {
            _logger.Error(e, machineName + "广播扫码事件失败，零件码：" + vin);
        }

        // 写入反馈节点
        if (feedbackNode != null)
        {
            try
            {
                _logger.Debug(machineName + "开始写入反馈" + vin);
                // The feedback write uses the raw value, before CleanCode runs, so the PLC gets
                // back exactly what it sent.
                Plc.WriteNode(feedbackNode, vin);
                _logger.Debug(machineName + "写入反馈" + vin + "成功");
            }
            catch (Exception e)
            {
                _logger.Error(e, machineName + "写入反馈" + vin + "失败");
            }
        }

        // 清理零件码
        vin = SerialNoHelper.CleanCode(vin);
        // Only the cleaned code is kept. HandleStart, HandleEnd and the UI read this property, and
        // since it is never reset, a start without a new part code reuses the previous one.
        Vin = vin;
        _logger.Debug(machineName + "处理零件码" + vin);
        
        try
        {
            OnVinReceived?.Invoke(vin);
        }
        catch
        {
            _logger.Warn(machineName + "触发零件码接收事件失败");
        }
    }

    private async void HandleStart(object value)
    {
        // The value's text must parse as a boolean ("True"/"False", any case), and false is
        // ignored; unlike HandleEnd, a repeated true start is not filtered by _isRunning.
        if (!bool.Parse(value.ToString() ?? "false"))
        {
            return;
        }

        _logger.Debug(Title + "收到开始信号");

        // Set before any await, so collection ticks can begin while the product and process rows
        // are still being saved.
        _isRunning = true;

        //触发HandlePlc开始事件，方便外部处理
        OnStart?.Invoke(Vin);

        if (_viewModelAdapter != null)
        {
            await _viewModelAdapter.UpdateStartStatusAsync(Vin, Title);
        }

        // Cleared first, so a failed save leaves no id and the end signal cannot re-stop the
        // previous cycle's process. Without a part code the cycle still runs but no product or
        // process is stored.
        _processId = 0;
        if (!string.IsNullOrEmpty(Vin))
        {
            //保存产品至系统(如存在则跳过)
            try
            {
                _logger.Debug(Title + "开始保存产品数据: " + Vin);
                _productRepository.SaveWhenNotExist(Vin);
            }
            catch (Exception e)
            {
                _logger.Error(e, Title + "保存产品信息失败，零件码：" + Vin);
            }

            //保存工序信息
            try
            {
                _logger.Debug(Title + "开始保存工序数据: " + Vin);
                // Stays 0 unless AddProcess succeeds; HandleEnd passes it to StopProcess.
                _processId = await _processRepository.AddProcess(Vin, Title, "点焊");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, Title + "保存工序信息失败，零件码：" + Vin);
            }

        }
    }

    /// <summary>
    /// 创建循环采集定时器
    /// </summary>
    private void InitCycleReadMode()
    {
        // Fires at once and then every TriggerCycle ms (500 by default) for the life of the
        // object, and ticks outside a cycle return immediately. Timer callbacks are not
        // serialized, so a read slower than the period overlaps the next one.
        _cycleTimer = new System.Threading.Timer(async _ =>
        {
            if (!_isRunning) return;
            try
            {
                await HandleQueryData();
            }
            catch (Exception e)
            {
                _logger.Error(e, Title + "循环采集数据失败");
            }
        }, null, TimeSpan.Zero, TimeSpan.FromMilliseconds(_settings.TriggerCycle));
    }

    /// <summary>
    /// 初始化触发式数据读取模式
    /// </summary>
    private void InitTriggerReadMode()
    {
        var triggerNode = _plcConfig.GetNode(_settings.TriggerNodeKey);

        //绑定Plc节点变化处理数据
        Plc.Watch(triggerNode, async value =>
        {
            // The text must parse as an integer and is parsed before the running check; any
            // non-zero value, e.g. 1 or 3, triggers one read, while 0 is ignored.
            var triggerValue = int.Parse(value.ToString() ?? "0");

            if (!_isRunning) return;

            if (triggerValue == 0)
            {
                return;
            }

            _logger.Debug($"{Title}收到数据采集触发信号: {triggerValue}");

            //获得点焊机焊接信息数据
            try
            {
                await HandleQueryData();
            }
            catch (Exception e)
            {
                _logger.Error(e, Title + "触发采集数据失败");
            }
        });
    }

    /// <summary>
    /// 处理参数节点数据
    /// </summary>
    private async Task HandleQueryData()
    {
        // Builds one sample keyed by property name: configs are resolved to nodes, read in one
        // call, shown in the UI and then raised through OnDataReceived.
        var dict = new Dictionary<string, object>();

        //未配置参数节点时不读取，返回
        if (_settings.ParamConfigs == null || _settings.ParamConfigs.Count == 0)
        {
            // With no parameters configured, every tick or trigger sets the UI error state and
            // raises a system alarm, because the timer or watch keeps running.
            var msg = Title + "未配置参数节点，无法进行数据采集";
            _logger.Error(msg);
            _viewModelAdapter?.SetErrorStatus();
            await AlarmCoordinator.Instance.AlarmAsync(new AlarmRecord()
            {
                Category = AlarmCategory.System,
                Message = msg,
                Module = "SpotWeld"
            });
            return;
        }

        //数据节点不存在时不进行读取，只记录不存在的数据节点
        var errorNodes = new List<string>();

        //note: 根据参数名称为Keys，节点名称为Values
        //参数相关节点与参数显示内容的映射关系，用于在页面上显示参数名称至PLC点位名称
        var nodeDict = new Dictionary<string, S7PlcNode>();
        // Example: configs with PropertyName Current (node found, Title I1) and Voltage (NodeKey
        // X, not found) give nodeDict {Current: I1 node} and errorNodes [X]; if ReadNodes returns
        // {I1: 12.5}, the raised sample is {Current: 12.5}.
        foreach (var item in _settings.ParamConfigs.Values)
        {
            var propertyName = item.PropertyName;
            var dataNode = _plcConfig.GetNode(item.NodeKey);
            if (dataNode == null)
            {
                errorNodes.Add(item.NodeKey);
                _logger.Warn("数据节点" + item.NodeKey + "不存在，跳过采集");
                continue;
            }
            // TryAdd keeps the first node when two configs share a PropertyName, and the later
            // ones are dropped without a log.
            nodeDict.TryAdd(propertyName, dataNode);
        }

        // ReadNodes returns readings keyed by node Title, so each lookup below goes through the
        // node's Title, and two properties whose nodes share a Title get the same reading.
        var values = Plc.ReadNodes(nodeDict.Values.ToList());
        // Maps property name to node title, so the adapter can pair labels with the title-keyed
        // readings.
        var nodeTitleDict = new Dictionary<string, object>();
        foreach (var kvp in nodeDict)
        {
            nodeTitleDict.Add(kvp.Key, kvp.Value.Title);
        }

        //更新UI
        if (_viewModelAdapter != null)
        {
            await _viewModelAdapter.UpdateDataDisplayAsync(nodeTitleDict, values);
        }

        //保存到公共模块，保存后以原始命名法返回
        foreach (var kvp in nodeDict)
        {
            // A null reading is stored as 0; a Title absent from values makes the indexer throw,
            // which aborts this sample before OnDataReceived.
            dict.Add(kvp.Key, values[kvp.Value.Title] ?? 0);
        }

        try
        {
            OnDataReceived?.Invoke(dict);
        }
        catch (Exception e)
        {
            _logger.Error(e, Title + "触发数据接收事件失败");
        }

        // Missing nodes are reported on every read, after the partial sample has already been
        // raised.
        if (errorNodes.Count > 0)
        {
            _logger.Error(
                $"数据节点{string.Join(',', errorNodes)}不存在,请检查{Title}的节点配置"
            );
        }
    }

    private async void HandleEnd(object value)
    {
        // Parsed before the running check, so the end node's text must be a boolean even while
        // idle; an end with no preceding start, or a repeated true, is ignored.
        var isEnd = bool.Parse(value.ToString() ?? "false");
        if (!_isRunning) return;
        if (!isEnd) return;

        _logger.Debug(Title + "收到结束信号");

        // Cleared before any await, so collection ticks stop before the process is closed.
        _isRunning = false;

        try
        {
            // _processId is 0 when the start had no part code or AddProcess failed.
            await _processRepository.StopProcess(_processId);
        }
        catch (Exception e)
        {
            _logger.Error(e, $"{Title}更新工序{_processId}结束时间失败");
        }

        OnEnd?.Invoke(Vin);

        // 通过提供器更新终结状态
        if (_viewModelAdapter != null)
        {
            // With BizMachineCardAdapter this await includes its 2 s display delay before the card
            // resets.
            await _viewModelAdapter.UpdateEndStatusAsync();
        }
    }

    /// <summary>
    /// （反射方式）通过反射动态设置类型T的属性值
    /// </summary>
    /// <param name="item">需要设置属性的实例</param>
    /// <param name="propertyName">要设置的属性名称</param>
    /// <param name="value">要设置的值</param>
    public void SetProperty<TD>(TD item, string propertyName, object value)
    {
        // Only public instance properties count; a value of the wrong type makes SetValue throw,
        // while a missing or read-only property just prints a message.
        var propInfo = typeof(TD).GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance);
        if (propInfo != null && propInfo.CanWrite)
        {
            propInfo.SetValue(item, value);
            Console.WriteLine($"[反射方式] 属性 {propertyName} 已设置为: {value}");
        }
        else
        {
            Console.WriteLine($"[错误] 找不到属性 {propertyName} 或该属性只读。");
        }
    }
}
