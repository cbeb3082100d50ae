// The host's part, and no more: loads the stations, joins each to a view model and plays the PLC
// from standard input, one "NodeKey=value" a line.
using Biz.Process.Repositories;
using Biz.Product.Repositories;
using Module.Biz;
using NLog;
using SolleRa.Config;
using SolleRa.Sugar;
using SolleRa.WpfModule.Controls.ViewModels;
using SolleRa.WpfModule.Data.Models;

// Log output goes to the console only, so the PLC-driven messages of every station appear between
// the printed views.
LogManager.Setup().LoadConfiguration(b => b.ForLogger().WriteToConsole());
// args[0] is the station settings file given to BizModule, and args[1] is the PLC settings file;
// an optional third argument "block" shows MonitorBlockViewModel blocks instead of
// MachineCardViewModel cards.
ConfigManager.Instance.PlcSettingsPath = args[1];
var useBlock = args.Length > 2 && args[2] == "block";
// Every station's BizBase gets this one Sugar, so the counts printed after each input cover all
// stations together.
var sugar = new Sugar();
new BizModule(args[0]);

// Each entry renders one station's view model as a line of text, and all of them are printed again
// after every write.
var views = new List<Func<string>>();
foreach (var station in BizModule.GetModuleSettings().Configs)
{
    var biz = new BizBase<ExampleRecord>(sugar, station);
    if (useBlock)
    {
        var block = new MonitorBlockViewModel();
        biz.Bind(block);
        // A reading out of its range is marked " (!)", e.g. "焊接电流=25A (!)".
        views.Add(() => $"[{block.Title}] {block.StatusText} {block.PartNumber} {block.ErrorMessage} "
            + string.Join(", ", block.Items.Select(i => $"{i.Label}={i.Value}{(i.IsAlarm ? " (!)" : "")}")));
    }
    else
    {
        var card = new MachineCardViewModel();
        biz.Bind(card);
        views.Add(() => $"[{card.MachineName}] {card.StatusText} {card.PartNumber} {card.ErrorMessage} "
            + string.Join(", ", card.Metrics.Select(m => $"{m.Label}={m.Value}")));
    }
}

var plcs = ConfigManager.Instance.GetPlcSettings()!.Configs;
while (Console.ReadLine() is { } line)
{
    // The split makes at most two parts, so a value may itself contain '=': "Vin = A=B" gives key
    // "Vin" and value "A=B" once both are trimmed.
    var parts = line.Split('=', 2, StringSplitOptions.TrimEntries);
    // If the key is configured on several PLCs, the first PLC listed takes the write.
    var plc = parts.Length == 2 ? plcs.FirstOrDefault(p => p.GetNode(parts[0]) != null) : null;
    if (plc == null)
    {
        // Lines without '=' or with an unknown key are skipped with this usage hint.
        Console.WriteLine("输入格式: NodeKey=value（节点须在PLC配置中）");
        continue;
    }

    // The value is written as the typed string, not converted to a number.
    plc.GetPlc().WriteNode(plc.GetNode(parts[0])!, parts[1]);
    views.ForEach(view => Console.WriteLine(view()));
    Console.WriteLine($"产品 {sugar.Table<ProductRecord>().Count}，工序 {sugar.Table<ProcessRecord>().Count}，记录 {sugar.Table<ExampleRecord>().Count}");
}

/// <summary>
/// The host's record type for the sample stations.
/// </summary>
public class ExampleRecord : BizRecordBase
{
    public double Current { get; set; }
    public double Voltage { get; set; }
}
