/*
 * Code-behind for the alarm page. It builds its AlarmViewModel on Loaded and disposes it on
 * Unloaded, so each showing of the view gets a fresh view model. An imported alarm file arrives
 * through ReceiveParameter before loading and replaces the model's records. Choosing a type
 * recomputes the pages and selects page 1, which asks the view model for that page's records.
 */
using Power_Quality_Analyser.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Power_Quality_Analyser.Views
{
    /// <summary>
    /// AlarmView.xaml 的交互逻辑
    /// </summary>
    public partial class AlarmView : UserControl, IParameterReceiver
    {
        public AlarmViewModel ViewModel { get; set; }

        private ISerialPortService _serialPortService;
        public MainViewModel mainViewModel;
        // 导入的告警文件，在加载时放入视图模型
        private LoadData importData;

        public AlarmView(ISerialPortService serialPortService, MainViewModel mainVM)
        {
            InitializeComponent();
            _serialPortService = serialPortService;
            mainViewModel = mainVM;
            // DataContext stays null until Loaded, when the view model is created.
            this.ViewModel = null;
            this.DataContext = this.ViewModel;
        }

        /// <summary>
        /// Receives an imported alarm file before the view is loaded.
        /// </summary>
        public void ReceiveParameter(object parameter)
        {
            importData = parameter as LoadData;
        }

        // 显式处理加载事件
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (this.ViewModel == null)
            {
                // Guarded by the null check because Loaded can fire more than once. Unloaded sets
                // ViewModel back to null, so the next Loaded builds a new one.
                ViewModel = new AlarmViewModel(_serialPortService, mainViewModel);
                if (importData != null)
                {
                    // The imported alarms replace whatever the constructor put in recodeData,
                    // before the first page is shown.
                    ViewModel.recodeData = importData.alarmData;
                }
                this.DataContext = this.ViewModel;
                // 日志在构造时已下载或从缓存读出（IsCount为真），导入的文件也直接显示
                if (ViewModel.IsCount || importData != null)
                {
                    ShowFirstPage();
                }
            }
        }

        // 显式处理卸载事件
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            ViewModel?.Dispose();
            this.ViewModel = null;
            this.DataContext = null;
        }

        /// <summary>
        /// Selects "All" and so page 1; the selection is cleared first so that the change is
        /// raised even when "All" was already chosen.
        /// </summary>
        private void ShowFirstPage()
        {
            typeComboBox.SelectedIndex = -1;
            typeComboBox.SelectedIndex = 0;
        }

        private void typeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // 只移除选择时不处理
            if (e.AddedItems.Count > 0)
            {
                ViewModel.getPages(e.AddedItems[0].ToString());
                // Setting index 0 raises pageComboBox_SelectionChanged, which loads the first page
                // of the newly chosen type when the page list has an entry.
                pageComboBox.SelectedIndex = 0;
            }
        }

        private void pageComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0)
            {
                // The page item is unboxed as int, so the page list must hold ints; the type comes
                // from typeComboBox's current selection.
                ViewModel.getRecord((int)e.AddedItems[0], typeComboBox.SelectedItem.ToString());
            }
        }
    }
}
