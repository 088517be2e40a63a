/*
 * Builds a three-group navigation tree of page items and tracks which item is selected and the
 * recent navigation history. Each page item holds a view built from the shared serial port service
 * and main view model. SelectedItem switches the IsSelected flags of visible items and raises
 * change notification. NavigateTo and NavigateWithParameter add the target to a history capped at
 * three entries, and NavigateBack steps back through it, with CanNavigateBack enabling the back
 * command. NavigateWithParameter first passes its parameter to the item's view when that view
 * implements IParameterReceiver.
 */
using Power_Quality_Analyser.Views;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;

namespace Power_Quality_Analyser.ViewModels
{
    public class NavigationViewModel : ViewModelBase
    {
        /// <summary>
        /// Backing field for SelectedItem; starts null until the constructor assigns the hidden
        /// home item.
        /// </summary>
        private TreeItem _selectedItem;

        public ObservableCollection<TreeItem> NavigationItems { get; set; }
        public ICommand NavigateCommand { get; set; }
        public ICommand NavigateBackCommand { get; set; }
        public ICommand NavigateToSpecialPageCommand { get; set; }

        public ObservableCollection<TreeItem> TreeItems { get; set; }
        public TreeItem SelectedItem
        {
            get => _selectedItem;
            set
            {
                // Flags change only for visible items. Selecting a collapsed item, such as the
                // hidden home entry, leaves the previous item's IsSelected flag set and sets none
                // on the new one.
                if (_selectedItem != value)
                {
                    //点击按钮时
                    if (_selectedItem != null && value.Visible == Visibility.Visible)
                    {
                        _selectedItem.IsSelected = false;  // 取消先前选中的项
                    }                    
                    _selectedItem = value;
                    //点击按钮时
                    if (_selectedItem != null && _selectedItem.Visible == Visibility.Visible)
                    {
                        _selectedItem.IsSelected = true;  // 选中当前项
                    }
                    // Raised after any change of reference, whether or not any IsSelected flag
                    // changed.
                    OnPropertyChanged(nameof(SelectedItem));
                }
            }
        }

        /// <summary>
        /// History of visited items, oldest at index 0 and current at the end, holding at most
        /// three entries.
        /// </summary>
        private List<TreeItem> _navigationStack = new List<TreeItem>();

        /// <summary>
        /// Every page view is created here at once, not when its item is first selected. The status
        /// group's items are collapsed and carry no Content. The initial selection is not added to
        /// the history, so the back command stays disabled after the first NavigateTo.
        /// </summary>
        public NavigationViewModel(ISerialPortService serialPortService, MainViewModel viewModel)
        {
            // 初始化导航树
            NavigationItems = new ObservableCollection<TreeItem>
            {
                new TreeItem
                {
                    Name = "实时数据",
                    Children = new ObservableCollection<TreeItem>
                    {
                        new TreeItem { Name = "", Visible = Visibility.Collapsed, Content = new HomeView(serialPortService,viewModel) },
                        new TreeItem { Name = "波形", Visible = Visibility.Visible, Content = new WaveformView(serialPortService, viewModel) },
                        new TreeItem { Name = "谐波", Visible = Visibility.Visible, Content = new HarmonicView(serialPortService, viewModel) },
                        new TreeItem { Name = "功率电能", Visible = Visibility.Visible, Content = new WTableView(serialPortService, viewModel) }
                    }
                },
                new TreeItem
                {
                    Name = "历史监测记录",
                    Children = new ObservableCollection<TreeItem>
                    {
                        new TreeItem { Name = "趋势图记录", Visible = Visibility.Visible, Content = new TrendView(serialPortService, viewModel) },
                        new TreeItem { Name = "告警记录", Visible = Visibility.Visible, Content = new AlarmView(serialPortService, viewModel) },
                        new TreeItem { Name = "暂态记录", Visible = Visibility.Visible, Content = new TransientView(serialPortService, viewModel) },
                        new TreeItem { Name = "启动电流", Visible = Visibility.Visible, Content = new InrushView(serialPortService, viewModel) },
                        new TreeItem { Name = "截图", Visible = Visibility.Visible, Content = new PhotosView(serialPortService, viewModel) }
                    }
                },
                new TreeItem
                {
                    Name = "仪器状态信息",
                    Children = new ObservableCollection<TreeItem>
                    {
                        new TreeItem { Name = "未连接仪器", Visible = Visibility.Collapsed },
                        new TreeItem { Name = "USB 921600bps", Visible = Visibility.Collapsed },
                        new TreeItem { Name = "----", Visible = Visibility.Collapsed },
                        new TreeItem { Name = "仪器时间", Visible = Visibility.Collapsed },
                        new TreeItem { Name = "----" , Visible = Visibility.Collapsed},
                        new TreeItem { Name = "电池电量 -- %" , Visible = Visibility.Collapsed}
                    }
                }
            };

            // 默认选中实时数据
            SelectedItem = NavigationItems[0].Children![0];

            // 初始化命令
            NavigateBackCommand = new RelayCommand(NavigateBack, CanNavigateBack);
        }

        // 导航方法
        public void NavigateTo(TreeItem view)
        {
            // The item is added to the history before it is selected, so the current page is
            // always the last entry.
            _navigationStack.Add(view);
            SelectedItem = view;  // 更新当前视图
            // Trimming keeps the three newest entries. For example, visiting A, B, C, then D gives
            // four entries, and removing index 0 leaves B, C, D, which allows at most two steps
            // back.
            if (_navigationStack.Count > 3)
            {
                _navigationStack.RemoveAt(0);  // 保持合理的堆栈大小
            }
            // Asks WPF to re-query CanExecute so the back command's enabled state reflects the new
            // history count.
            CommandManager.InvalidateRequerySuggested();  // 更新命令的可用状态
        }

        // NavigateBack方法的实现
        public void NavigateBack()
        {
            // At least two entries are needed: the current page is dropped, and the new last entry
            // is selected without being added again.
            if (_navigationStack.Count > 1)
            {
                _navigationStack.RemoveAt(_navigationStack.Count - 1);  // 移除当前页面
                SelectedItem = _navigationStack[_navigationStack.Count - 1];  // 返回到之前的页面
            }
        }

        //导航到特殊页面
        public void NavigateWithParameter(TreeItem view, object parameter)
        {
            // A null view is ignored entirely; the parameter is not delivered and the history is
            // unchanged.
            if (view is not null)
            {
                // 如果视图支持参数接收，传递参数
                if (view.Content is IParameterReceiver parameterReceiver)
                {
                    // The parameter is delivered before the selection changes, so the view already
                    // has it when it becomes current.
                    parameterReceiver.ReceiveParameter(parameter); // 将参数传递给视图
                }
                _navigationStack.Add(view);
                SelectedItem = view;  // 更新当前视图
                if (_navigationStack.Count > 3)
                {
                    _navigationStack.RemoveAt(0);  // 保持合理堆栈大小
                }
                CommandManager.InvalidateRequerySuggested();  // 更新命令状态
            }


        }

        private bool CanNavigateBack()
        {
            // CanExecute for NavigateBackCommand, using the same threshold as NavigateBack.
            return _navigationStack.Count > 1;  // 只有当堆栈中存在多个项时，才能返回
        }
    }
}
