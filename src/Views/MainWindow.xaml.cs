/*
 * Creates one MainViewModel for the window's lifetime and binds the window to it. Wires the Back
 * button to the navigation command, passes Loaded and Closing on to the view model, and turns a
 * selection in the navigation tree into a page change.
 */
using Power_Quality_Analyser.ViewModels;
using System.ComponentModel;
using System.Windows;

namespace Power_Quality_Analyser.Views
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        private MainViewModel ViewModel { get; }

        public MainWindow()
        {
            InitializeComponent();
            ViewModel = new MainViewModel();
            this.DataContext = ViewModel;
            // This is set in code, not by binding, and it needs navigationViewModel to exist, so
            // it must follow the view model's creation.
            BackButton.Command = ViewModel.navigationViewModel.NavigateBackCommand;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ViewModel.OnWindowLoaded();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // The view model is disposed when closing starts. This handler never sets e.Cancel.
            ViewModel.Dispose();
        }

        /// <summary>
        /// A click on an item that has a page navigates there.
        /// </summary>
        private void NavigationTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Tree nodes with no Content do not navigate. Nor does selecting the item that is
            // already current, so a selection that matches the navigation state does not cause a
            // second navigation.
            if (e.NewValue is TreeItem item && item.Content != null && item != ViewModel.navigationViewModel.SelectedItem)
            {
                ViewModel.navigationViewModel.NavigateTo(item);
            }
        }
    }
}
