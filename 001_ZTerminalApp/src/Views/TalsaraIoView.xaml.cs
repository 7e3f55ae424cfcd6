using System.Windows;
using System.Windows.Controls;
using ZTerminal.App.ViewModels;

namespace ZTerminal.App.Views
{
    /* The TALSARA I/O view. Its code-behind tells the view-model whether the page is showing.
     */
    public partial class TalsaraIoView : UserControl
    {
        public TalsaraIoView()
        {
            InitializeComponent();

            /* Stop the radio loop while this tab is away. The view-model cannot tell a
             * hidden tab from a visible one, so the view says when it is showing and
             * when it is not.
             */
            IsVisibleChanged += (s, e) => TellVisible();
            // A new view-model is told the current visibility at once, since IsVisibleChanged need
            // not fire again for it.
            DataContextChanged += (s, e) => TellVisible();
            Unloaded += (s, e) =>
            {
                TalsaraIoViewModel vm = DataContext as TalsaraIoViewModel;
                // Sends false outright rather than reading IsVisible, so the loop stops once the
                // page leaves the tree.
                if (vm != null) vm.PageVisible = false;
            };
        }

        void TellVisible()
        {
            TalsaraIoViewModel vm = DataContext as TalsaraIoViewModel;
            if (vm != null) vm.PageVisible = IsVisible;
        }
    }
}
