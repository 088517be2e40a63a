/*
 * Code-behind for a photo list page. It creates a PhotosViewModel on Loaded and disposes it on
 * Unloaded. A cell click in the grid's second or fourth column loads the record shown there, but
 * only when that column's description is not empty.
 */
using Power_Quality_Analyser.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Power_Quality_Analyser.Views
{
    /// <summary>
    /// PhotosView.xaml 的交互逻辑
    /// </summary>
    public partial class PhotosView : UserControl
    {
        public PhotosViewModel ViewModel { get; set; }

        private ISerialPortService _serialPortService;

        public MainViewModel mainViewModel;
        public PhotosView(ISerialPortService serialPortService , MainViewModel mainVM)
        {
            InitializeComponent();
            _serialPortService = serialPortService;
            mainViewModel = mainVM;
            this.ViewModel = null;
            this.DataContext = this.ViewModel;
        }

        // 显式处理加载事件
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // 可以在这里进行初始化
            if (this.ViewModel == null)
            {
                ViewModel = new PhotosViewModel(_serialPortService , mainViewModel);
                this.DataContext = this.ViewModel;
            }
        }

        // 显式处理卸载事件
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            ViewModel?.Dispose();
           this.ViewModel = null;
           this.DataContext = null;
        }

        private void dataGrid_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {
            if (dataGrid.SelectedCells.Count == 0)
                return;
            // Only the first selected cell is used.
            var selectedCell = dataGrid.SelectedCells[0];

             int columnIndex = dataGrid.Columns.IndexOf(selectedCell.Column);
             int rowIndex = dataGrid.Items.IndexOf(selectedCell.Item);

            if(columnIndex == 1 && !string.IsNullOrEmpty(ViewModel.PhotoData[rowIndex].Description))
            {
                ViewModel.getRecordData(rowIndex);
             }
            else if(columnIndex == 3 && !string.IsNullOrEmpty(ViewModel.PhotoData[rowIndex].Description2))
            {
                // Each grid row shows two records, and the right-hand one is offset by 30; for
                // example, row 2 loads record 32.
                ViewModel.getRecordData(rowIndex + 30);
}

            // Clearing the selection lets the same cell be clicked again; it raises this event
            // again with no cells, which the early return handles.
            dataGrid.SelectedCells.Clear();
        }
    }
}
