namespace Module.Biz;

/// <summary>
/// 工位状态的 UI 更新器（MachineCardViewModel 或 MonitorBlockViewModel）
/// </summary>
public interface IBizViewModelAdapter
{
    /// <summary>
    /// 更新监测开始状态
    /// </summary>
    Task UpdateStartStatusAsync(string vin, string title);

    /// <summary>
    /// 更新数据显示：nodeDict 为参数属性名至节点名称，values 为节点名称至示数
    /// </summary>
    Task UpdateDataDisplayAsync(Dictionary<string, object> nodeDict, Dictionary<string, object> values);

    /// <summary>
    /// 更新监测结束状态
    /// </summary>
    Task UpdateEndStatusAsync();

    /// <summary>
    /// 设置错误状态
    /// </summary>
    void SetErrorStatus();
}
