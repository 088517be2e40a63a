/*
 * Navigation-tree node whose setters all go through SetProperty. Bindings are told of each change,
 * and setting the value a property already holds raises nothing. TransientViewModel builds a
 * collapsed, nameless item holding a record page and navigates to it.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace Power_Quality_Analyser.ViewModels
{
    /// <summary>
    /// One entry of the navigation tree; Content is the page shown when it is selected.
    /// </summary>
    public class TreeItem : ViewModelBase
    {
        private string _name;
        public string Name
        {
            get => _name;
            set => SetProperty(ref _name, value);
        }

        private Visibility _visible;
        public Visibility Visible
        {
            get => _visible;
            set => SetProperty(ref _visible, value);
        }

        private UserControl _content;
        public UserControl Content
        {
            get => _content;
            set => SetProperty(ref _content, value);
        }

        private ObservableCollection<TreeItem> _children;
        /// <summary>
        /// Nullable: a leaf item, such as the record page item, leaves Children unset.
        /// </summary>
        public ObservableCollection<TreeItem>? Children
        {
            get => _children;
            set => SetProperty(ref _children, value);
        }

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }
    }
}
