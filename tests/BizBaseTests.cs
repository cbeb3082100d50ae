/*
 * Drives BizBase through a TestStation backed by the in-memory PLC, database, event center and
 * alarm coordinator. Each test writes node values and asserts what the station echoes, saves and
 * shows. Covered cases include the part code, process start and end, node and cycle triggered
 * saving, recovery after a failed read, the no-parameter error path, configuration errors,
 * SetProperty and the monitor block. Station names differ per test because EventCenter and
 * AlarmCoordinator are process-wide singletons. Cycle tests poll with Task.Delay, since their
 * saves are not tied to a write.
 */
using Alarm;
using Biz.Process.Repositories;
using Biz.Product.Repositories;
using SolleRa.Config;
using SolleRa.Events;
using SolleRa.Sugar;
using SolleRa.WpfModule.Controls.ViewModels;
using Xunit;
using static Module.Biz.Tests.TestStation;

namespace Module.Biz.Tests;

public class BizBaseTests
{
    [Fact]
    public void PartCode_IsEchoedAndPublishedRawAndKeptCleaned()
    {
        var station = new TestStation(Settings("part-code")).Bound();
        string? received = null;
        object? published = null;
        station.Biz.OnVinReceived = v => received = v;
        // The station name doubles as the event topic.
        EventCenter.Instance.Subscribe("part-code", p => published = p);

        // The raw code is echoed to VinFeedback and published unchanged, while Vin and
        // OnVinReceived get it with the space and NUL characters stripped.
        station.Write("Vin", " VIN001\0\0");

        Assert.Equal(" VIN001\0\0", station.Read("VinFeedback"));
        Assert.Equal(" VIN001\0\0", published);
        Assert.Equal("VIN001", station.Biz.Vin);
        Assert.Equal("VIN001", received);
    }

    [Fact]
    public void Start_SavesProductAndProcessAndShowsProcessing()
    {
        var station = new TestStation(Settings("start", TriggerMode.Node, Param("Current"))).Bound().Running();

        Assert.Equal("VIN001", Assert.Single(station.Sugar.Table<ProductRecord>()).Vin);
        var process = Assert.Single(station.Sugar.Table<ProcessRecord>());
        // A null EndTime shows the process is still open.
        Assert.Equal(("VIN001", "start", null), (process.Vin, process.Station, process.EndTime));
        Assert.Equal((MachineStatus.Processing, "检测中...", "VIN001"),
            (station.Card.Status, station.Card.StatusText, station.Card.PartNumber));
    }

    [Fact]
    public void NodeTrigger_SavesOneRecordForANonZeroTriggerWhileRunning()
    {
        var current = Param("Current");
        current.IsShowPlot = true;
        var station = new TestStation(Settings("node", TriggerMode.Node, current, Param("Voltage"))).Bound();
        station.Write("Current", 12.5);
        station.Write("Voltage", 36.0);

        // A trigger before the station runs must save nothing.
        station.Write("Trigger", 1);
        Assert.Empty(station.Sugar.Table<TestRecord>());

        // Returning to 0 before the second trigger makes 2 a change; the final 0 must not add a
        // second record.
        station.Write("Trigger", 0);
        station.Running();
        station.Write("Trigger", 2);
        station.Write("Trigger", 0);

        var record = Assert.Single(station.Sugar.Table<TestRecord>());
        Assert.Equal((12.5, 36.0), (record.Current, record.Voltage));
        // 36.0 is shown as "36" because that is how the double formats.
        Assert.Equal(["Current=12.5", "Voltage=36"], station.Card.Metrics.Select(m => $"{m.Label}={m.Value}"));
        // Only Current has IsShowPlot, so the chart gets exactly one point.
        Assert.Equal([12.5], station.Card.ChartData!);
    }

    [Fact]
    public async Task CycleTrigger_SavesRecordsWhileRunningAndStopsAfterEnd()
    {
        var station = new TestStation(Settings("cycle", TriggerMode.Cycle, Param("Current"))).Bound();
        station.Write("Current", 5.0);
        await Task.Delay(150);
        Assert.Empty(station.Sugar.Table<TestRecord>());

        station.Running();
        // Polls for up to 100 × 50 ms = 5 s until two cycle records exist.
        for (var i = 0; i < 100 && station.Sugar.Table<TestRecord>().Count < 2; i++) await Task.Delay(50);
        Assert.True(station.Sugar.Table<TestRecord>().Count >= 2);

        station.Write("End", true);
        // The first wait lets a cycle already under way finish; the next 250 ms must add no
        // record.
        await Task.Delay(150);
        var count = station.Sugar.Table<TestRecord>().Count;
        await Task.Delay(250);
        Assert.Equal(count, station.Sugar.Table<TestRecord>().Count);
    }

    [Fact]
    public async Task FailedRead_InEitherMode_DoesNotStopCollectionAfterReconnect()
    {
        foreach (var mode in new[] { TriggerMode.Cycle, TriggerMode.Node })
        {
            var station = new TestStation(Settings("read-fails", mode, Param("Current"))).Bound().Running();
            // With IsConnected false, the stub's ReadNodes throws an IOException.
            station.Plc.GetPlc().IsConnected = false;
            station.Write("Trigger", 1);
            await Task.Delay(150);

            station.Plc.GetPlc().IsConnected = true;
            // The value differs from the 1 written before, because S7Plc.WriteNode calls no
            // watcher when the value equals the one held.
            station.Write("Trigger", 2);
            for (var i = 0; i < 100 && station.Sugar.Table<TestRecord>().Count == 0; i++) await Task.Delay(50);
            Assert.NotEmpty(station.Sugar.Table<TestRecord>());
        }
    }

    [Fact]
    public void NoParameters_ShowsErrorRaisesAlarmAndSavesNothing()
    {
        var station = new TestStation(Settings("no-params")).Bound().Running();

        station.Write("Trigger", 1);

        Assert.Equal((MachineStatus.Failure, "错误", "系统错误"),
            (station.Card.Status, station.Card.StatusText, station.Card.ErrorMessage));
        // Alarms accumulate in the singleton across tests, so the one from this station is matched
        // by its name prefix.
        Assert.Contains(AlarmCoordinator.Instance.Alarms, a => a.Message.StartsWith("no-params"));
        Assert.Empty(station.Sugar.Table<TestRecord>());
    }

    [Fact]
    public void End_StopsProcessAndShowsCompleted()
    {
        var station = new TestStation(Settings("end", TriggerMode.Node, Param("Current"))).Bound().Running();

        station.Write("End", true);

        Assert.NotNull(Assert.Single(station.Sugar.Table<ProcessRecord>()).EndTime);
        Assert.Equal((MachineStatus.Completed, "检测通过"), (station.Card.Status, station.Card.StatusText));
    }

    [Fact]
    public void MissingPlcSettingsPlcOrNodes_Throw()
    {
        ConfigManager.Instance.PlcSettingsPath = "missing.json";
        // xUnit's Assert.Throws requires exactly Exception, not a derived type.
        Assert.Throws<Exception>(() => new BizBase<TestRecord>(new Sugar(), Settings("no-plc")));

        var unknownPlc = Settings("unknown-plc");
        unknownPlc.TargetPlc = "PLC9";
        Assert.Throws<Exception>(() => new TestStation(unknownPlc));

        // Each missing node key is expected to fail at Bind, not when the station is constructed.
        foreach (var missing in new Action<BizSettingsBase>[] { s => s.StartNodeKey = "X", s => s.EndNodeKey = "X", s => s.VinNodeKey = "X" })
        {
            var settings = Settings("missing-node");
            missing(settings);
            var station = new TestStation(settings);
            Assert.Throws<Exception>(() => station.Biz.Bind(station.Card));
        }
    }

    [Fact]
    public void SetProperty_SetsPublicPropertyAndIgnoresUnknownName()
    {
        var biz = new TestStation(Settings("set-property")).Biz;
        var record = new TestRecord();

        biz.SetProperty(record, "Current", 3.5);
        // An unknown name is ignored without throwing, so Voltage keeps its default 0.
        biz.SetProperty(record, "Missing", 1.0);

        Assert.Equal((3.5, 0.0), (record.Current, record.Voltage));
    }

    [Fact]
    public void MonitorBlock_ShowsStatesAndLabelledReadingsWithRangeFlag()
    {
        var current = Param("Current");
        current.Name = "焊接电流";
        current.Unit = "A";
        current.Range = (10, 20);
        var voltage = Param("Voltage");
        voltage.IsShowLabel = false;
        // Voltage is hidden from the block, so only Current should appear; TestStation is not
        // bound here, leaving Bind to the block below.
        var station = new TestStation(Settings("block", TriggerMode.Node, current, voltage));
        var block = new MonitorBlockViewModel();
        station.Biz.Bind(block);
        Assert.Equal(("block", MachineStatus.Idle, "待机"), (block.Title, block.Status, block.StatusText));

        station.Running();
        Assert.Equal((MachineStatus.Processing, "检测中...", "VIN001"), (block.Status, block.StatusText, block.PartNumber));

        station.Write("Current", 25.0);
        station.Write("Voltage", 36.0);
        station.Write("Trigger", 1);
        var item = Assert.Single(block.Items);
        // 25 lies outside (10, 20), so the item alarms and shows the unit appended.
        Assert.Equal(("焊接电流", "25A", true), (item.Label, item.Value, item.IsAlarm));

        station.Write("End", true);
        Assert.Equal((MachineStatus.Completed, "检测通过"), (block.Status, block.StatusText));
    }
}
