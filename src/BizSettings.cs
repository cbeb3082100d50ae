using SolleRa.Config;
using Module.Plugin.Layout;

namespace Module.Biz;

public class BizSettingsBase : LayoutSettings
{
    private string _name = string.Empty;

    public BizSettingsBase()
    {
    }

    /// <summary>
    /// Setting Name also sets Title, keeping the layout title equal to the station name.
    /// </summary>
    public required string Name
    {
        get => _name;
        set
        {
            _name = value;
            Title = value;
        }
    }

    /// <summary>
    /// 目标PLC
    /// </summary>
    public required string TargetPlc { get; set; } = string.Empty;

    /// <summary>
    /// 开始节点Key，用于判定盖板开始
    /// </summary>
    public string StartNodeKey { get; set; } = string.Empty;

    /// <summary>
    /// 结束节点Key，用于判定盖板结束
    /// </summary>
    public string EndNodeKey { get; set; } = string.Empty;

    /// <summary>
    /// VIN节点Key，用于学习VIN
    /// </summary>
    public string VinNodeKey { get; set; } = string.Empty;

    /// <summary>
    /// 是否VIN作为开始信号
    /// </summary>
    public bool IsVinAsStart => StartNodeKey == VinNodeKey;

    /// <summary>
    /// 返回模块类型
    /// </summary>
    public virtual string ModuleType { get; set; } = "Common";

    /// <summary>
    /// 参数触发方式
    /// </summary>
    public TriggerMode TriggerMode { get; set; }

    /// <summary>
    /// 数据采集周期（单位：毫秒）
    /// </summary>
    public int TriggerCycle { get; set; } = 500;

    /// <summary>
    /// 触发节点Key（当TriggerMode为Node时生效）
    /// </summary>
    public string TriggerNodeKey { get; set; } = string.Empty;

    /// <summary>
    /// VIN反馈节点
    /// </summary>
    public string VinFeedbackNodeKey { get; set; } = string.Empty;

    /// <summary>
    /// 参数名称和节点名称映射
    /// </summary>
    public Dictionary<string, ParamConfigItem> ParamConfigs { get; set; } = [];

    public override ConfigValidationResult Validate()
    {
        var result = new ConfigValidationResult();

        if (ParamConfigs.Count == 0) result.AddError("必须配置至少一个工艺参数");

        // 参数触发节点
        if (TriggerMode == TriggerMode.Node)
        {
            // 必须有触发节点
            if (string.IsNullOrWhiteSpace(TriggerNodeKey))
                result.AddError("触发方式为节点触发时，必须设置触发节点");
        }
        // 参数触发周期
        else
        {
            // 必须有合理周期
            if (TriggerCycle <= 0)
                result.AddError("触发方式为周期触发时，触发周期必须大于0");

            // 保存方式必须一致，否则产生的数据不一致
            if (ParamConfigs.Values.Where(p => p.SaveMode == SaveMode.PerTrigger).Count() != ParamConfigs.Values.Count)
                result.AddError("每次触发保存一条数据需要全部参数模式均设置一致。");
        }

        return result;
    }
}

public class ParamConfigItem
{
    /// <summary>
    /// 参数名称
    /// </summary>
    public string Name { get; set; } = string.Empty;
    
    /// <summary>
    /// 参数详细说明
    /// </summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// PLC节点Key
    /// </summary>
    public string NodeKey { get; set; } = string.Empty;

    /// <summary>
    /// 对应的实体字段，用于参数映射
    /// </summary>
    public string PropertyName { get; set; } = string.Empty;

    /// <summary>
    /// 是否显示至趋势图中
    /// </summary>
    public bool IsShowPlot { get; set; } = false;

    /// <summary>
    /// 趋势图节点Key
    /// </summary>
    public string PlotKey { get; set; } = string.Empty;

    /// <summary>
    /// 趋势图显示名称（如：铜嘴力矩）
    /// </summary>
    public string PlotName { get; set; } = string.Empty;

    /// <summary>
    /// UI显示选项（利用参数警告，并不保存，因此存在数据库数据和UI标志对应不上的情况）
    /// 警告：UI能够显示的数据并不是全部数据，因此存在数据库数据和UI标志对应不上的情况）
    /// </summary>
    public bool IsShowLabel { get; set; } = true;

    /// <summary>
    /// 单位（如：V、A、W等）
    /// </summary>
    public string Unit { get; set; } = string.Empty;

    /// <summary>
    /// 数值范围
    /// </summary>
    public (double Min, double Max) Range { get; set; } = (0, 0);

    /// <summary>
    /// 保存方式（按平均值或按具体值保存）
    /// </summary>
    public SaveMode SaveMode { get; set; } = SaveMode.Average;
}

/// <summary>
/// 参数触发方式
/// </summary>
public enum TriggerMode
{
    /// <summary>
    /// 周期触发
    /// </summary>
    Cycle,

    /// <summary>
    /// 节点触发
    /// </summary>
    Node
}

/// <summary>
/// 参数保存方式
/// </summary>
public enum SaveMode
{
    /// <summary>
    /// 按平均值保存
    /// </summary>
    Average,

    /// <summary>
    /// 每次触发保存一条数据
    /// </summary>
    PerTrigger
}

/// <summary>
/// 工位配置文件内容
/// </summary>
public class StationSettings
{
    public List<BizSettingsBase> Configs { get; set; } = [];
}
