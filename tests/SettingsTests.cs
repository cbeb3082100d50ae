/*
 * Checks the settings side of the module: BizModule's station file, BizSettingsBase validation,
 * and the page and parameter view models. Each test uses its own JSON file under the temp folder,
 * named by a new GUID, so tests share no file. Settings and Param from TestStation build stations
 * and parameters in memory.
 */
using Module.Biz.ViewModels;
using SolleRa.Config;
using Xunit;
using static Module.Biz.Tests.TestStation;

namespace Module.Biz.Tests;

public class SettingsTests
{
    private static string TempFile() => Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");

    [Fact]
    public void GetModuleSettings_WritesDefaultFileThenReadsSavedStations()
    {
        var path = TempFile();
        // Given an absent file, BizModule is expected to create it with an empty station list.
        _ = new BizModule(path);

        Assert.Empty(BizModule.GetModuleSettings().Configs);
        Assert.True(File.Exists(path));

        var current = Param("Current");
        current.Range = (1, 2);
        ConfigManager.Instance.SaveConfig(path, new StationSettings { Configs = [Settings("saved", TriggerMode.Cycle, current)] });
        var station = Assert.Single(BizModule.GetModuleSettings().Configs);
        // Title is expected to equal Name after the round trip, and an unset save mode to read
        // back as PerTrigger.
        Assert.Equal(("saved", "saved", TriggerMode.Cycle, (1.0, 2.0), SaveMode.PerTrigger),
            (station.Name, station.Title, station.TriggerMode, station.ParamConfigs["Current"].Range, station.ParamConfigs["Current"].SaveMode));
    }

    [Fact]
    public void Validate_ChecksParametersTriggerNodeCycleAndSaveModes()
    {
        Assert.True(Settings("node-ok", TriggerMode.Node, Param("Current")).Validate().IsValid);
        Assert.True(Settings("cycle-ok", TriggerMode.Cycle, Param("Current")).Validate().IsValid);

        var node = Settings("node");
        node.TriggerNodeKey = " ";
        // A whitespace trigger node counts as unset; errors come in this order, missing parameters
        // first.
        Assert.Equal(["必须配置至少一个工艺参数", "触发方式为节点触发时，必须设置触发节点"], node.Validate().Errors);

        var cycle = Settings("cycle", TriggerMode.Cycle, Param("Current"), Param("Voltage", SaveMode.Average));
        cycle.TriggerCycle = 0;
        // Voltage set to Average next to Current's default is the mix that fails.
        Assert.Equal(["触发方式为周期触发时，触发周期必须大于0", "每次触发保存一条数据需要全部参数模式均设置一致。"], cycle.Validate().Errors);
    }

    [Fact]
    public void SettingsPage_SavesEditedParametersOrShowsErrorsAndKeepsFile()
    {
        var path = TempFile();
        ConfigManager.Instance.SaveConfig(path, new StationSettings { Configs = [Settings("page")] });
        // The initializer sets ConfigFilePath, which loads the stations through
        // OnConfigFilePathChanged.
        var vm = new StationSettingsViewModel { ConfigFilePath = path };

        vm.SelectedStation = Assert.Single(vm.Stations);
        vm.AddParamCommand.Execute(null);
        vm.SelectedParam!.SelectedModel = nameof(TestRecord);
        // "电流" is the display name TestRecord gives its Current property, so the row's
        // PropertyName becomes "Current".
        vm.SelectedParam.SelectedModelColumn = vm.SelectedParam.ModelColumnNames.Single(c => c.DisplayName == "电流");
        vm.SelectedStation = null; // leaving the station writes its parameters back
        vm.SaveCommand.Execute(null);

        var saved = ConfigManager.Instance.LoadConfig<StationSettings>(path)!;
        Assert.Equal("Current", Assert.Single(Assert.Single(saved.Configs).ParamConfigs.Values).PropertyName);

        var file = File.ReadAllText(path);
        vm.AddStationCommand.Execute(null);
        // The new station has no parameters, so validation fails and the file must stay byte for
        // byte as before.
        vm.SaveCommand.Execute(null);
        Assert.Contains("必须配置至少一个工艺参数", vm.Message);
        Assert.Equal(file, File.ReadAllText(path));
    }

    [Fact]
    public void RobotParam_PicksColumnsKeepsRangeOrderAndCopiesKeepingOwnProperty()
    {
        var vm = new RobotParamSettingsViewModel { SelectedModel = nameof(TestRecord) };
        // Current shows its display name, and Voltage, which has none, falls back to its property
        // name.
        Assert.Equal(["电流", "Voltage"], vm.ModelColumnNames.Select(c => c.DisplayName));
        vm.SelectedModelColumn = vm.ModelColumnNames[1];
        Assert.Equal("Voltage", vm.PropertyName);

        vm.LoadFromModel(new ParamConfigItem { Range = (1, 9), SaveMode = SaveMode.PerTrigger, PlotName = "力矩" });
        var item = vm.ToModel();
        Assert.Equal(((1.0, 9.0), SaveMode.PerTrigger, "力矩"), (item.Range, item.SaveMode, item.PlotName));

        vm.PropertyName = "Own";
        vm.CopyFrom(new RobotParamSettingsViewModel { Name = "other" });
        // CopyFrom takes the other row's settings, here its defaults of Average and an empty plot
        // name, but keeps PropertyName "Own".
        Assert.Equal(("other", "Own", SaveMode.Average, ""), (vm.Name, vm.PropertyName, vm.ToModel().SaveMode, vm.ToModel().PlotName));
    }
}
