/*
 * Shows the about window and opens each hyperlink it navigates to.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace EBEditor {
    /// <summary>
    /// AboutDialog.xaml の相互作用ロジック
    /// </summary>
    public partial class AboutDialog : Window {
        public AboutDialog() {
            InitializeComponent();
        }
        private void RequestNavigate_url(object sender, RequestNavigateEventArgs e) {
            // Hands the link's absolute URI to Process.Start, so the system opens it.
            Process.Start(e.Uri.AbsoluteUri);
        }
    }
}
