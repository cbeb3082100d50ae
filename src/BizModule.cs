/*
 * Registers the business module, keeps the station config path, supplies its settings page and
 * loads the station list, creating and saving an empty list when loading yields nothing.
 */
using SolleRa.Config;
using SolleRa.WpfModule.Module;
using Core.Interfaces;
using Module.Biz.Views;
using Module.Biz.ViewModels;

namespace Module.Biz;

public class BizModule
    : ModuleBase
{
    public override string ModuleId => "biz_module";
    public override string ModuleName => "BizModule";

    /// <summary>
    /// Static, so the path from the last constructed BizModule is used by every settings page and
    /// every GetModuleSettings call.
    /// </summary>
    public static new string ConfigFilePath { get; private set; } = string.Empty;

    public BizModule(string configPath)
    {
        ConfigFilePath = configPath;
    }

    // 重写GetSettingsPage方法返回自定义页面
    public override ISettingsControl GetSettingsPage()
    {
        return new StationSettingsView(new StationSettingsViewModel()
        {
            ConfigFilePath = ConfigFilePath
        });
    }

    public static StationSettings GetModuleSettings()
    {
        var settings = ConfigManager.Instance.LoadConfig<StationSettings>(ConfigFilePath);

        // 启用配置文件监控
        ConfigManager.Instance.EnableFileWatcher(ConfigFilePath);

        if (settings == null)
        {
            // 如果配置不存在，使用默认配置
            settings = new StationSettings { Configs = [] };
            ConfigManager.Instance.SaveConfig(ConfigFilePath, settings);
        }

        return settings;
    }
}
