/*
 * Settings page that uses the StationSettingsViewModel it is given as its binding DataContext.
 */
using System.Windows.Controls;
using Core.Interfaces;
using Module.Biz.ViewModels;

namespace Module.Biz.Views;

/// <summary>
/// 工位配置页面
/// </summary>
public partial class StationSettingsView : UserControl, ISettingsControl
{
    public StationSettingsView(StationSettingsViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
