using System.Windows;
using System.Windows.Controls;
using ZTerminal.App.ViewModels;

namespace ZTerminal.App.Views
{
    public partial class LorvotroView : UserControl
    {
        public LorvotroView()
        {
            InitializeComponent();
        }

        /* Leaving an AES-key box commits the text. The box does not keep it on its own - the
           view-model writes a device's key on this hand-off, and this is that hand-off wired
           to the screen. */
        void OnAesKeyLostFocus(object sender, RoutedEventArgs e)
        {
            // Either cast can fail: the sender may not be a row's box, or no data context may be
            // set yet. In that case nothing is committed and nothing is thrown.
            FrameworkElement el = sender as FrameworkElement;
            LorvotroViewModel vm = DataContext as LorvotroViewModel;
            LorvotroDeviceRowViewModel dev = el != null ? el.DataContext as LorvotroDeviceRowViewModel : null;
            if (vm != null && dev != null) vm.CommitKey(dev);
        }

        /* Keeps the selected packet on screen when the packet list's own selection changes.
         */
        void OnPacketSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ListBox list = sender as ListBox;
            // SelectionChanged bubbles, so a selector nested inside an item would otherwise scroll
            // this list too.
            if (list == null
                || !ReferenceEquals(e.OriginalSource, list)
                || list.SelectedItem == null)
                return;
            list.ScrollIntoView(list.SelectedItem);
        }
    }
}
