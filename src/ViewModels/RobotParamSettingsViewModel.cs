/*
 * Holds the editable state of one robot parameter configuration for a settings form and converts
 * it to and from ParamConfigItem. The constructor fills AvailableModels from
 * ModelReflectionHelper. Choosing SelectedModel reloads ModelColumnNames with that model's
 * columns, and choosing a column writes its PropertyName into PropertyName. LoadFromModel pushes a
 * stored item into the bindable properties, ToModel builds a new item from them, and CopyFrom and
 * Clone copy state between instances. The underscored fields back generated observable properties,
 * so each assignment through a property raises change notifications.
 */
using Core.Extensions;
using CommunityToolkit.Mvvm.ComponentModel;
using NLog;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using System;
using SolleRa.WpfModule.Data.Utils;
using Data.Models;
using System.Windows;

namespace Module.Biz.ViewModels
{
    public partial class RobotParamSettingsViewModel : ObservableObject
    {
        /// <summary>
        /// 静态类型映射表：类型名称 -> 类型
        /// </summary>
        public static Dictionary<string, Type> TypeMap;

        [ObservableProperty]
        private string _name = string.Empty;

        [ObservableProperty]
        private string _description = string.Empty;

        [ObservableProperty]
        private string _nodeKey = string.Empty;


        [ObservableProperty]
        private string _propertyName = string.Empty;

        [ObservableProperty]
        private string _plotKey = string.Empty;

        [ObservableProperty]
        private bool _isShowPlot = false;

        [ObservableProperty]
        private bool _isShowLabel = true;

        [ObservableProperty]
        private string _plotName = string.Empty;

        [ObservableProperty]
        private string _unit = string.Empty;

        [ObservableProperty]
        private SaveMode _saveMode = SaveMode.Average;

        [ObservableProperty]
        private double _rangeMin = 0.0;

        [ObservableProperty]
        private double _rangeMax = 0.0;

        [ObservableProperty]
        private ObservableCollection<string> _availableModels = [];

        [ObservableProperty]
        private string _selectedModel = string.Empty;

        [ObservableProperty]
        private ObservableCollection<ColumnInfo> _modelColumnNames = [];

        [ObservableProperty]
        private ColumnInfo _selectedModelColumn = new();

        private ILogger _logger = LogManager.GetCurrentClassLogger();

        private static readonly Assembly[] TargetAssemblies = AppDomain.CurrentDomain.GetAssemblies();

        public RobotParamSettingsViewModel()
        {
            InitializeAvailableModels();
        }

        #region 可用 Model 处理逻辑

        /// <summary>
        /// 初始化可用的 Data Model 列表
        /// </summary>
        private void InitializeAvailableModels()
        {
            var availableModelNames = ModelReflectionHelper.GetAvailableModelNames();
            // The existing collection instance is filled through the Replace extension; no new
            // collection is assigned here.
            AvailableModels.Replace(availableModelNames);
        }

        /// <summary>
        /// 加载选中模型下的列信息
        /// </summary>
        private void LoadModelColumns(string modelName)
        {
            // A null or empty name returns before ModelColumnNames is touched, so the previous
            // column list stays visible.
            if (string.IsNullOrEmpty(modelName)) return;
            var modelInfo = ModelReflectionHelper.GetModel(modelName);
            var columns = modelInfo.Columns;

            // Builds new ColumnInfo objects that carry only PropertyName and DisplayName, so the
            // list items are separate objects from the helper's columns.
            var copyColumns = columns.Select(c => new ColumnInfo { PropertyName = c.PropertyName, DisplayName = c.DisplayName });
            ModelColumnNames.Replace(copyColumns);
        }

        #endregion

        /// <summary>
        /// The generated setter calls this after SelectedModel changes, so assigning a model name
        /// loads its columns. SelectedModelColumn is not reset, so it can still hold a column from
        /// the previous model.
        /// </summary>
        partial void OnSelectedModelChanged(string value)
        {
            // Model 选中变化时，加载该模型下的列名

            LoadModelColumns(value);
        }

        /// <summary>
        /// A null column clears PropertyName to an empty string instead of leaving the old name in
        /// place.
        /// </summary>
        partial void OnSelectedModelColumnChanged(ColumnInfo value)
        {
            // 列名选中变化时，更新属性名
            PropertyName = value?.PropertyName ?? string.Empty;
        }

        #region 从 ViewModel 初始化配置项


        /// <summary>
        /// Sets the properties directly and never touches SelectedModel or SelectedModelColumn, so
        /// the column list is not loaded and PropertyName keeps the stored value as is.
        /// </summary>
        public void LoadFromModel(ParamConfigItem item)
        {
            //参数名称
            Name = item.Name;

            //描述字段
            Description = item.Description;

            //选择的model中节点对应的键
            NodeKey = item.NodeKey;

            //选择的model中的字段名或则说是属性名
            PropertyName = item.PropertyName;

            //表示绘图的key
            PlotKey = item.PlotKey;

            PlotName = item.PlotName;

            //是否绘图
            IsShowPlot = item.IsShowPlot;

            IsShowLabel = item.IsShowLabel;

            Unit = item.Unit;

            //范围配置 
            RangeMin = item.Range.Min;
            RangeMax = item.Range.Max;

            SaveMode = item.SaveMode;
        }
        #endregion

        #region 初始化 Model 从 ViewModel 生产对象
        /// <summary>
        /// Creates a new item on every call, so later edits in the view model do not change an item
        /// that was already returned.
        /// </summary>
        public ParamConfigItem ToModel()
        {
            var config = new ParamConfigItem
            {
                Name = Name,
                Description = Description,
                NodeKey = NodeKey,
                PropertyName = PropertyName,
                PlotKey = PlotKey,
                PlotName = PlotName,
                IsShowPlot = IsShowPlot,
                IsShowLabel = IsShowLabel,
                Unit = Unit,
                SaveMode = SaveMode,
            };
            // A minimum above the maximum is stored as given.
            config.Range = (RangeMin, RangeMax);

            return config;
        }
        #endregion

        #region 拷贝 / 覆盖 / 清空
        /// <summary>
        /// 浅拷贝创建副本（快照）
        /// </summary>
        public object Clone()
        {
            // The copy shares the AvailableModels and ModelColumnNames collections and the
            // SelectedModelColumn object with this instance, so changing their contents affects
            // both.
            return MemberwiseClone();
        }

        /// <summary>
        /// 从另一个实例拷贝所有「模板本身」的属性
        /// </summary>
        public void CopyFrom(RobotParamSettingsViewModel other)
        {
            // Copies the template values but not the model and column selections or their lists.
            Name = other.Name;
            Description = other.Description;
            NodeKey = other.NodeKey;
            Unit = other.Unit;
            RangeMin = other.RangeMin;
            RangeMax = other.RangeMax;
            PlotKey = other.PlotKey;
            PlotName = other.PlotName;
            SaveMode = other.SaveMode;
            IsShowPlot = other.IsShowPlot;
            IsShowLabel = other.IsShowLabel;
            // PropertyName is overwritten only when the source has one. For example, a source with
            // an empty PropertyName leaves this instance's "Speed" unchanged.
            if (!string.IsNullOrEmpty(other.PropertyName))
            {
                PropertyName = other.PropertyName;
            }
        }
        #endregion


    }
}
