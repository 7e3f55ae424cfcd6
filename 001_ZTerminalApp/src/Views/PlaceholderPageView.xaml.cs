/*
 * Placeholder page code-behind; it only loads the layout defined in XAML.
 */
using System.Windows.Controls;

namespace ZTerminal.App.Views
{
    public partial class PlaceholderPageView : UserControl
    {
        public PlaceholderPageView()
        {
            InitializeComponent();
        }
    }
}
