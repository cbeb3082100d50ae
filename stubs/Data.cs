// Stand-in for the host framework's database (SolleRa.Sugar) and its repositories: one in-memory
// list per entity type, shared by every repository built on the same Sugar.
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using Data.Models;
using SolleRa.WpfModule.Data.Models;

namespace SolleRa.Sugar
{
    public class Sugar
    {
        private readonly Dictionary<Type, object> _tables = [];

        public List<T> Table<T>()
        {
            lock (_tables)
            {
                if (!_tables.TryGetValue(typeof(T), out var table)) _tables[typeof(T)] = table = new List<T>();
                return (List<T>)table;
            }
        }
    }
}

namespace Biz.Product.Repositories
{
    public class ProductRecord
    {
        public string Vin { get; set; } = string.Empty;
    }

    public class ProductRepository(SolleRa.Sugar.Sugar sugar)
    {
        public void SaveWhenNotExist(string vin)
        {
            var table = sugar.Table<ProductRecord>();
            lock (table)
            {
                if (table.All(p => p.Vin != vin)) table.Add(new ProductRecord { Vin = vin });
            }
        }
    }
}

namespace Biz.Process.Repositories
{
    public class ProcessRecord
    {
        public int Id { get; set; }
        public string Vin { get; set; } = string.Empty;
        public string Station { get; set; } = string.Empty;
        public string ProcessName { get; set; } = string.Empty;
        public DateTime StartTime { get; set; }
        public DateTime? EndTime { get; set; }
    }

    public class ProcessRepository(SolleRa.Sugar.Sugar sugar)
    {
        public Task<int> AddProcess(string vin, string station, string processName)
        {
            var table = sugar.Table<ProcessRecord>();
            lock (table)
            {
                var process = new ProcessRecord
                {
                    Id = table.Count + 1, Vin = vin, Station = station, ProcessName = processName, StartTime = DateTime.Now
                };
                table.Add(process);
                return Task.FromResult(process.Id);
            }
        }

        public Task StopProcess(int id)
        {
            var table = sugar.Table<ProcessRecord>();
            lock (table)
            {
                var process = table.FirstOrDefault(p => p.Id == id);
                if (process != null) process.EndTime = DateTime.Now;
            }
            return Task.CompletedTask;
        }
    }
}

namespace SolleRa.WpfModule.Data.Models
{
    public abstract class BizRecordBase
    {
    }
}

namespace SolleRa.WpfModule.Data.Repositories
{
    public class BizRepositoryBase<T>(SolleRa.Sugar.Sugar sugar) where T : BizRecordBase
    {
        public Task AddRecordAsync(T item)
        {
            var table = sugar.Table<T>();
            lock (table) table.Add(item);
            return Task.CompletedTask;
        }
    }
}

namespace Data.Models
{
    public class ColumnInfo
    {
        public string PropertyName { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
    }
}

namespace SolleRa.WpfModule.Data.Utils
{
    public class ModelInfo
    {
        public List<ColumnInfo> Columns { get; set; } = [];
    }

    public static class ModelReflectionHelper
    {
        public static IEnumerable<string> GetAvailableModelNames() => ModelTypes().Select(t => t.Name);

        public static ModelInfo GetModel(string name)
        {
            var type = ModelTypes().First(t => t.Name == name);
            return new ModelInfo
            {
                Columns = type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Select(p => new ColumnInfo
                {
                    PropertyName = p.Name,
                    DisplayName = p.GetCustomAttribute<DisplayAttribute>()?.Name ?? p.Name
                }).ToList()
            };
        }

        private static IEnumerable<Type> ModelTypes() => AppDomain.CurrentDomain.GetAssemblies()
            .SelectMany(a =>
            {
                // An assembly whose types reach a framework not loaded here (WPF) yields the rest.
                try { return a.GetTypes(); }
                catch (ReflectionTypeLoadException e) { return e.Types.OfType<Type>(); }
            })
            .Where(t => !t.IsAbstract && t.IsSubclassOf(typeof(BizRecordBase)));
    }
}
