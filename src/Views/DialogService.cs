/*
 * Opens a modal PortSelectWindow with two item lists, their labels, preselected values and a
 * maximum input, and copies what the window holds after it closes into a DualComboBoxResult. All
 * window properties are set in the object initializer before ShowDialog is called, and every
 * selection is read only after ShowDialog returns.
 */
using System.Collections.Generic;
using System.Windows;

namespace Power_Quality_Analyser.Views
{
    /// <summary>
    /// Shows the port dialog and hands back what was chosen.
    /// </summary>
    public static class DialogService
    {
        /// <summary>
        /// The window's state when it closed. The selections are copied whether or not the user
        /// confirmed, so IsConfirmed decides whether they mean anything.
        /// </summary>
        public class DualComboBoxResult
        {
            public bool IsConfirmed { get; set; }
            public SelectItem FirstSelectedItem { get; set; }
            public SelectItem SecondSelectedItem { get; set; }
            public object FirstSelectedValue { get; set; }
            public object SecondSelectedValue { get; set; }
            public object MaxInput { get; set; }
        }

        public static DualComboBoxResult ShowDualComboBoxDialog(string title, List<SelectItem> firstItems, List<SelectItem> secondItems,
            string firstLabel, string secondLabel, object firstSelected, object secondSelected, int maxInput, Window owner)
        {
            PortSelectWindow window = new PortSelectWindow(owner)
            {
                TitleTop = title,
                FirstItems = firstItems,
                SecondItems = secondItems,
                FirstLabel = firstLabel,
                SecondLabel = secondLabel,
                FirstSelectedValue = firstSelected,
                SecondSelectedValue = secondSelected,
                MaxInput = maxInput
            };
            // Object initializer assignments run in order, so ShowDialog blocks here first and the
            // selections below are read after the window has closed. ShowDialog returns bool?, and
            // both null and false give IsConfirmed false.
            return new DualComboBoxResult
            {
                IsConfirmed = window.ShowDialog() == true,
                FirstSelectedItem = window.FirstSelectedItem,
                SecondSelectedItem = window.SecondSelectedItem,
                FirstSelectedValue = window.FirstSelectedValue,
                SecondSelectedValue = window.SecondSelectedValue,
                MaxInput = window.MaxInput
            };
        }
    }
}
