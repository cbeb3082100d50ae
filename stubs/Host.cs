// Stand-in for the WPF host application that loads this module: its module and settings bases,
// view models, utilities, event center and alarm coordinator. No registry serves the host.
using System.Collections.ObjectModel;
using System.Globalization;
using NLog;
using SolleRa.Config;

namespace SolleRa.WpfModule.Controls.ViewModels
{
    public enum MachineStatus { Idle, Processing, Completed, Failure }

    public class MetricItem
    {
        public string Label { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;
    }

    public class MachineCardViewModel
    {
        public string MachineName { get; set; } = string.Empty;
        public MachineStatus Status { get; set; }
        public string StatusText { get; set; } = string.Empty;
        public string PartNumber { get; set; } = string.Empty;
        public string ErrorMessage { get; set; } = string.Empty;
        public bool IsChartVisible { get; set; }
        public ObservableCollection<double>? ChartData { get; set; }
        public ObservableCollection<MetricItem> Metrics { get; } = [];

        public void AddChartPoint(double value) => ChartData?.Add(value);
    }

    public class MonitorItem
    {
        public string Label { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;
        public bool IsAlarm { get; set; }
    }

    public class MonitorBlockViewModel
    {
        public string Title { get; set; } = string.Empty;
        public MachineStatus Status { get; set; }
        public string StatusText { get; set; } = string.Empty;
        public string PartNumber { get; set; } = string.Empty;
        public string ErrorMessage { get; set; } = string.Empty;
        public ObservableCollection<MonitorItem> Items { get; } = [];
    }
}

namespace SolleRa.WpfModule.Controls.Utils
{
    public static class UIThreadHelper
    {
        // No dispatcher runs here: the action runs on the calling thread.
        public static Task InvokeAsync(Action action)
        {
            action();
            return Task.CompletedTask;
        }
    }
}

namespace Core.Interfaces
{
    public interface ISettingsControl
    {
    }
}

namespace SolleRa.WpfModule.Module
{
    public abstract class ModuleBase
    {
        public abstract string ModuleId { get; }
        public abstract string ModuleName { get; }

        public abstract Core.Interfaces.ISettingsControl GetSettingsPage();
    }
}

namespace Module.Plugin.Layout
{
    public class LayoutSettings
    {
        public string Title { get; set; } = string.Empty;

        public virtual ConfigValidationResult Validate() => new();
    }
}

namespace Core.Utils
{
    public static class FastMapper
    {
        public static void Map(object target, Dictionary<string, object> values)
        {
            foreach (var property in target.GetType().GetProperties())
            {
                if (!property.CanWrite || !values.TryGetValue(property.Name, out var value)) continue;
                var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                property.SetValue(target, value == null ? null : Convert.ChangeType(value, type, CultureInfo.InvariantCulture));
            }
        }
    }

    public static class SerialNoHelper
    {
        public static string CleanCode(string code) => new string(code.Where(c => !char.IsControl(c)).ToArray()).Trim();
    }
}

namespace Core.Extensions
{
    public static class ObservableCollectionExtensions
    {
        public static void Replace<T>(this ObservableCollection<T> collection, IEnumerable<T> items)
        {
            collection.Clear();
            foreach (var item in items) collection.Add(item);
        }
    }
}

namespace SolleRa.Events
{
    public class EventCenter
    {
        public static EventCenter Instance { get; } = new();

        private readonly Dictionary<string, List<Action<object>>> _handlers = [];

        public void Subscribe(string topic, Action<object> handler)
        {
            lock (_handlers)
            {
                if (!_handlers.TryGetValue(topic, out var list)) _handlers[topic] = list = [];
                list.Add(handler);
            }
        }

        public void Publish(string topic, object payload)
        {
            Action<object>[] handlers;
            lock (_handlers) handlers = _handlers.TryGetValue(topic, out var list) ? [.. list] : [];
            foreach (var handler in handlers) handler(payload);
        }
    }
}

namespace Alarm
{
    public enum AlarmCategory { System }

    public class AlarmRecord
    {
        public AlarmCategory Category { get; set; }
        public string Message { get; set; } = string.Empty;
        public string Module { get; set; } = string.Empty;
    }

    public class AlarmCoordinator
    {
        public static AlarmCoordinator Instance { get; } = new();

        private readonly ILogger _logger = LogManager.GetCurrentClassLogger();

        public List<AlarmRecord> Alarms { get; } = [];

        public Task AlarmAsync(AlarmRecord record)
        {
            lock (Alarms) Alarms.Add(record);
            _logger.Warn($"[{record.Category}] {record.Module}: {record.Message}");
            return Task.CompletedTask;
        }
    }
}
