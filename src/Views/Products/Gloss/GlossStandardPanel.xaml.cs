/*
 * Relays user actions on a standard card to a host as public events: selecting the card, clicking
 * the name, keys and focus loss in the name edit box, and the delete and tolerance buttons. Each
 * handler keeps no state and only invokes its matching event if it has subscribers. The original
 * sender and event args are passed on unchanged, so a host can run selection, inline renaming and
 * deletion from outside the panel.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace 光泽度Pro.Views.Products.Gloss
{
    public partial class GlossStandardPanel : UserControl
    {
        public event MouseButtonEventHandler? StandardSelected;
        public event MouseButtonEventHandler? StandardNameClicked;
        public event KeyEventHandler? StandardNameEditKeyDown;
        public event RoutedEventHandler? StandardNameEditLostFocus;
        public event RoutedEventHandler? DeleteStandardRequested;
        public event RoutedEventHandler? ToleranceSettingsRequested;

        public GlossStandardPanel()
        {
            InitializeComponent();
        }

        private void StandardCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            StandardSelected?.Invoke(sender, e);
        }

        private void StandardNameText_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            StandardNameClicked?.Invoke(sender, e);
        }

        /// <summary>
        /// The same KeyEventArgs object is forwarded, so a subscriber that sets Handled marks the
        /// real key event as handled.
        /// </summary>
        private void StandardNameTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            StandardNameEditKeyDown?.Invoke(sender, e);
        }

        private void StandardNameTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            StandardNameEditLostFocus?.Invoke(sender, e);
        }

        private void DeleteStandardButton_Click(object sender, RoutedEventArgs e)
        {
            DeleteStandardRequested?.Invoke(sender, e);
        }

        private void ToleranceSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            ToleranceSettingsRequested?.Invoke(sender, e);
        }
    }
}
