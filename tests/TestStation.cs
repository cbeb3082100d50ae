/*
 * Builds a test station: a BizBase over TestRecord on the PLC entry "PLC1", with a
 * MachineCardViewModel it can be bound to. Settings and Param build the configuration passed to
 * the constructor. Bound and Running return the same instance, so they chain after construction.
 * Write and Read reach PLC nodes by node key.
 */
using System.ComponentModel.DataAnnotations;
using Module.Biz;
using SolleRa.Config;
using SolleRa.Sugar;
using SolleRa.WpfModule.Controls.ViewModels;
using SolleRa.WpfModule.Data.Models;
using Xunit;

// The host's singletons (ConfigManager, EventCenter, AlarmCoordinator) and BizModule.ConfigFilePath are shared.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Module.Biz.Tests;

public class TestRecord : BizRecordBase
{
    [Display(Name = "电流")]
    public double Current { get; set; }

    public double Voltage { get; set; }
}

/// <summary>
/// One station on a fresh PLC of the sample PLC settings (stubs/plc.json), joined as the host joins it.
/// </summary>
public class TestStation
{
    public Sugar Sugar { get; } = new();
    public S7PlcConfig Plc { get; }
    public BizBase<TestRecord> Biz { get; }
    public MachineCardViewModel Card { get; } = new();

    public TestStation(BizSettingsBase settings)
    {
        // Set before GetPlcSettings so that call loads from plc.json.
        ConfigManager.Instance.PlcSettingsPath = "plc.json";
        Plc = ConfigManager.Instance.GetPlcSettings()!.Get("PLC1")!;
        Biz = new BizBase<TestRecord>(Sugar, settings);
    }

    public TestStation Bound()
    {
        Biz.Bind(Card);
        return this;
    }

    public TestStation Running()
    {
        Write("Vin", "VIN001");
        Write("Start", true);
        return this;
    }

    public void Write(string key, object value) => Plc.GetPlc().WriteNode(Plc.GetNode(key)!, value);

    /// <summary>
    /// ReadNodes returns values keyed by node Title, so the single result is looked up by that
    /// Title.
    /// </summary>
    public object Read(string key) => Plc.GetPlc().ReadNodes([Plc.GetNode(key)!])[Plc.GetNode(key)!.Title];

    /// <summary>
    /// ParamConfigs is keyed by each item's Name, so two items with the same Name make ToDictionary
    /// throw.
    /// </summary>
    public static BizSettingsBase Settings(string name, TriggerMode mode = TriggerMode.Node, params ParamConfigItem[] configs) => new()
    {
        Name = name,
        TargetPlc = "PLC1",
        StartNodeKey = "Start",
        EndNodeKey = "End",
        VinNodeKey = "Vin",
        VinFeedbackNodeKey = "VinFeedback",
        TriggerMode = mode,
        TriggerNodeKey = "Trigger",
        TriggerCycle = 50,
        ParamConfigs = configs.ToDictionary(p => p.Name)
    };

    /// <summary>
    /// One string serves as name, node key and property, so Param("Current") needs a PLC node keyed
    /// "Current".
    /// </summary>
    public static ParamConfigItem Param(string property, SaveMode saveMode = SaveMode.PerTrigger) =>
        new() { Name = property, NodeKey = property, PropertyName = property, SaveMode = saveMode };
}
