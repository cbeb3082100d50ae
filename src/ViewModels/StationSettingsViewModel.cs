/*
 * Backs the station settings page. Setting ConfigFilePath loads the station list, and selecting a
 * station turns its parameters into editable RobotParamSettingsViewModel rows. Edited rows live
 * only in Params until they are written back into the selected station's ParamConfigs. That
 * write-back happens just before the selection changes and at the start of Save. Save validates
 * every station and writes the file only when none reports an error; otherwise it lists the errors
 * in Message.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolleRa.Config;
using System.Collections.ObjectModel;

namespace Module.Biz.ViewModels
{
    /// <summary>
    /// 工位配置页面：编辑工位配置文件及各工位的工艺参数
    /// </summary>
    public partial class StationSettingsViewModel : ObservableObject
    {
        /// <summary>
        /// The CommunityToolkit generator turns each such field into a public property, and raises
        /// the partial On…Changing and On…Changed hooks below.
        /// </summary>
        [ObservableProperty]
        private string _configFilePath = string.Empty;

        [ObservableProperty]
        private ObservableCollection<BizSettingsBase> _stations = [];

        [ObservableProperty]
        private BizSettingsBase? _selectedStation;

        [ObservableProperty]
        private ObservableCollection<RobotParamSettingsViewModel> _params = [];

        [ObservableProperty]
        private RobotParamSettingsViewModel? _selectedParam;

        [ObservableProperty]
        private string _message = string.Empty;

        /// <summary>
        /// 可选的参数触发方式
        /// </summary>
        public TriggerMode[] TriggerModes { get; } = Enum.GetValues<TriggerMode>();

        partial void OnConfigFilePathChanged(string value)
        {
            // A null result from LoadConfig leaves the station list empty instead of failing.
            var settings = ConfigManager.Instance.LoadConfig<StationSettings>(value);
            Stations = new ObservableCollection<BizSettingsBase>(settings?.Configs ?? []);
        }

        /// <summary>
        /// Changing runs before the field is updated, so SelectedStation is still the old station
        /// here; without this, edits made on it would be lost on switching.
        /// </summary>
        partial void OnSelectedStationChanging(BizSettingsBase? value)
        {
            // 切换前将编辑中的参数写回原工位
            WriteBackParams();
        }

        partial void OnSelectedStationChanged(BizSettingsBase? value)
        {
            // Clearing the selection gives an empty row list; each row is a new object, so edits
            // touch the station only through the write-back.
            Params = new ObservableCollection<RobotParamSettingsViewModel>(
                (value?.ParamConfigs.Values.AsEnumerable() ?? []).Select(item =>
                {
                    var param = new RobotParamSettingsViewModel();
                    param.LoadFromModel(item);
                    return param;
                }));
        }

        /// <summary>
        /// 将参数写回当前工位
        /// </summary>
        private void WriteBackParams()
        {
            if (SelectedStation == null) return;
            var configs = new Dictionary<string, ParamConfigItem>();
            foreach (var param in Params)
            {
                var item = param.ToModel();
                // The dictionary is keyed by row Name, so two rows named "参数1" collapse into one,
                // the later winning; assigning it whole also drops removed rows.
                configs[item.Name] = item;
            }
            SelectedStation.ParamConfigs = configs;
        }

        [RelayCommand]
        private void AddStation()
        {
            // Default names follow the count, e.g. with two stations the new one is "工位3".
            var station = new BizSettingsBase { Name = $"工位{Stations.Count + 1}", TargetPlc = string.Empty };
            Stations.Add(station);
            SelectedStation = station;
        }

        [RelayCommand]
        private void RemoveStation()
        {
            if (SelectedStation == null) return;
            var station = SelectedStation;
            // Clearing the selection first writes the rows back and empties Params, so no rows
            // stay bound to the removed station.
            SelectedStation = null;
            Stations.Remove(station);
        }

        [RelayCommand]
        private void AddParam()
        {
            // Rows need a station to be written back to, so without one nothing is added.
            if (SelectedStation == null) return;
            var param = new RobotParamSettingsViewModel { Name = $"参数{Params.Count + 1}" };
            Params.Add(param);
            SelectedParam = param;
        }

        [RelayCommand]
        private void RemoveParam()
        {
            if (SelectedParam != null) Params.Remove(SelectedParam);
        }

        [RelayCommand]
        private void Save()
        {
            // Writing back first makes rows still being edited part of the validation and the
            // saved file.
            WriteBackParams();
            // Each message is prefixed with its station, e.g. "工位1: 必须配置至少一个工艺参数".
            var errors = Stations
                .SelectMany(s => s.Validate().Errors.Select(e => $"{s.Name}: {e}"))
                .ToList();
            if (errors.Count > 0)
            {
                Message = string.Join(Environment.NewLine, errors);
                return;
            }

            ConfigManager.Instance.SaveConfig(ConfigFilePath, new StationSettings { Configs = [.. Stations] });
            Message = "保存成功";
        }
    }
}
