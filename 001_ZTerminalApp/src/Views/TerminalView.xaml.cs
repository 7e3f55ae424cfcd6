using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ZTerminal.App.ViewModels;
using ZTerminal.Terminal;

namespace ZTerminal.App.Views
{
    /* The code behind is only the two Send boxes' history lists.
     */
    public partial class TerminalView : UserControl
    {
        public TerminalView()
        {
            InitializeComponent();
        }

        /* A Send box's history button opens a menu of its saved entries below the
         * button. The handler says which box's history it wants.
         */
        void ShowHistory(Button button, int box)
        {
            TerminalViewModel vm = DataContext as TerminalViewModel;
            if (vm == null || button == null) return;

            // Any box number other than 2 reads the first box's history.
            IList<string> list = box == 2 ? vm.Send2History : vm.Send1History;
            // An empty history opens no menu at all.
            if (list.Count == 0) return;

            ContextMenu menu = new ContextMenu();
            foreach (string path in list)
            {
                string chosen = path;
                string shown = SendHistory.DisplayText(path);
                MenuItem item = new MenuItem { Header = new TextBlock { Text = shown } };
                // The tooltip carries the full entry, because the header may be shortened.
                item.ToolTip = path;
                /* The visible header can be shorter than the entry, so give the narrator
                 * the same value directly instead of depending on its tooltip text.
                 */
                System.Windows.Automation.AutomationProperties.SetName(item, shown);
                // The click passes the full entry, not the shortened text shown.
                item.Click += (s, a) => vm.UseHistory(box, chosen);
                menu.Items.Add(item);
            }
            // The menu opens under whichever button was clicked.
            menu.PlacementTarget = button;
            menu.Placement = PlacementMode.Bottom;
            menu.IsOpen = true;
        }

        void OnSend1History(object sender, RoutedEventArgs e)
        {
            ShowHistory(sender as Button, 1);
        }

        void OnSend2History(object sender, RoutedEventArgs e)
        {
            ShowHistory(sender as Button, 2);
        }
    }
}
