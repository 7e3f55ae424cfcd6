using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZTerminal.App.ViewModels;

namespace ZTerminal.App.Views
{
    public partial class ObleroView : UserControl
    {
        /* The window whose width is handed to the view-model for the OBIS table.
         */
        Window window;

        public ObleroView()
        {
            InitializeComponent();

            Loaded += (s, e) =>
            {
                // Loaded can fire again when the view is re-added; this guard keeps SizeChanged
                // from being subscribed twice.
                if (window != null) return;
                window = Window.GetWindow(this);
                if (window == null) return;
                window.SizeChanged += (ws, we) => PushWidth();
                PushWidth();
            };
            // Until Loaded has found the window, window is null and PushWidth sends nothing.
            DataContextChanged += (s, e) => PushWidth();
        }

        void PushWidth()
        {
            ObleroViewModel vm = DataContext as ObleroViewModel;
            if (vm != null && window != null) vm.ObisWindowWidth = window.ActualWidth;
        }

        /* Focus moving into a row - its check-box or button included - selects that row,
         * without taking focus away from the control in the cell.
         */
        void ObisRow_PreviewGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            ListBoxItem item = sender as ListBoxItem;
            // Setting IsSelected does not move focus, so the focused control keeps it.
            if (item != null) item.IsSelected = true;
        }
    }
}
