using System.Windows.Controls;

namespace ZTerminal.App.Views
{
    /* All of this page's work is bound.
     */
    public partial class TalsaraViView : UserControl
    {
        /// <summary>
        /// Only loads its markup; no handlers live in this file.
        /// </summary>
        public TalsaraViView()
        {
            InitializeComponent();
        }
    }
}
