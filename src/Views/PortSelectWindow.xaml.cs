/*
 * A WPF dialog that is its own data context: it shows two lists of SelectItem choices and a
 * numeric input, and closes with a true DialogResult only when validation passes. Each settable
 * property raises PropertyChanged through OnPropertyChanged, so bound controls refresh when code
 * assigns it. FirstSelectedItem and SecondSelectedItem are not stored; each call looks up the
 * matching item from the current list and selected value. Confirm runs ValidateSelection, which
 * publishes its outcome through HasError and ErrorMessage. Cancel sets DialogResult to false and
 * closes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Power_Quality_Analyser.Views
{
    public partial class PortSelectWindow : Window, INotifyPropertyChanged
    {
        #region 属性
        private string _titleTop = "请选择";
        public string TitleTop
        {
            get => _titleTop;
            set
            {
                _titleTop = value;
                OnPropertyChanged();
            }
        }

        private string _firstLabel = "第一个选项:";
        public string FirstLabel
        {
            get => _firstLabel;
            set
            {
                _firstLabel = value;
                OnPropertyChanged();
            }
        }

        private string _secondLabel = "第二个选项:";
        public string SecondLabel
        {
            get => _secondLabel;
            set
            {
                _secondLabel = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Null until assigned; while null or empty, validation does not require a first selection.
        /// </summary>
        private List<SelectItem> _firstItems;
        public List<SelectItem> FirstItems
        {
            get => _firstItems;
            set
            {
                _firstItems = value;
                OnPropertyChanged();
            }
        }

        private List<SelectItem> _secondItems;
        public List<SelectItem> SecondItems
        {
            get => _secondItems;
            set
            {
                _secondItems = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Typed as object and matched with Equals against each item's Value, so it must equal one
        /// of those values for FirstSelectedItem to find an item.
        /// </summary>
        private object _firstSelectedValue;
        public object FirstSelectedValue
        {
            get => _firstSelectedValue;
            set
            {
                _firstSelectedValue = value;
                OnPropertyChanged();
            }
        }

        private object _secondSelectedValue;
        public object SecondSelectedValue
        {
            get => _secondSelectedValue;
            set
            {
                _secondSelectedValue = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Kept as object; validation parses its ToString() as an int, so null or non-numeric text
        /// counts as a type error.
        /// </summary>
        private object _maxInput;
        public object MaxInput
        {
            get => _maxInput;
            set
            {
                _maxInput = value;
                OnPropertyChanged();
            }
        }

        private string _errorMessage;
        public string ErrorMessage
        {
            get => _errorMessage;
            set
            {
                _errorMessage = value;
                OnPropertyChanged();
            }
        }

        private bool _hasError;
        public bool HasError
        {
            get => _hasError;
            set
            {
                _hasError = value;
                OnPropertyChanged();
            }
        }

        // 计算属性：当前选中的第一个完整选项对象
        public SelectItem FirstSelectedItem
        {
            get
            {
                // Returns null when the list is null or no item matches. No PropertyChanged is
                // raised for this name, so a binding to it is not told when FirstSelectedValue
                // changes.
                return FirstItems?.FirstOrDefault(x => Equals(x.Value, FirstSelectedValue));
            }
        }

        // 计算属性：当前选中的第二个完整选项对象
        public SelectItem SecondSelectedItem
        {
            get
            {
                return SecondItems?.FirstOrDefault(x => Equals(x.Value, SecondSelectedValue));
            }
        }
        #endregion

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// With no owner given, the application's main window becomes the owner.
        /// </summary>
        public PortSelectWindow(Window owner = null)
        {
            InitializeComponent();

            // 设置 Owner 来控制窗口在哪个屏幕打开
            if (owner != null)
            {
                this.Owner = owner;
            }
            else
            {
                // 如果没有指定 owner,使用当前应用程序的主窗口
                this.Owner = Application.Current.MainWindow;
            }

            // Bindings in the XAML resolve against this window's own properties.
            this.DataContext = this;
        }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // CallerMemberName supplies the calling setter's property name, so each setter passes
            // nothing.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            // On failure the dialog stays open and the error properties describe the problem.
            if (ValidateSelection())
            {
                DialogResult = true;
                Close();
            }
        }

        private bool ValidateSelection()
        {
            // Cleared first so a message from an earlier attempt does not remain once the input is
            // valid.
            HasError = false;
            ErrorMessage = "";

            // 验证第一个选项是否已选择
            if (FirstItems?.Any() == true && FirstSelectedValue == null)
            {
                // Checks run in order and stop at the first failure, so with both lists unselected
                // only the first message appears.
                HasError = true;
                ErrorMessage = "请选择第一个选项";
                return false;
            }

            // 验证第二个选项是否已选择
            if (SecondItems?.Any() == true && SecondSelectedValue == null)
            {
                HasError = true;
                ErrorMessage = "请选择第二个选项";
                return false;
            }

            // 验证最大值范围
            if (int.TryParse(MaxInput?.ToString(), out int maxVal))
            {
                // The range is inclusive: 8 and 100 pass, 7 and 101 fail, while "12.5" fails the
                // int parse and gets the type message.
                if (maxVal < 8 || maxVal > 100)
                {
                    HasError = true;
                    ErrorMessage = "输入框数值范围8-100";
                    return false;
                }
            }
            else
            {
                HasError = true;
                ErrorMessage = "输入框输入类型错误";
                return false;
            }

            // All checks passed; an empty list needs no selection.
            return true;
        }
    }
}
