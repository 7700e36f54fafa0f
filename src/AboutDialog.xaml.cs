using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;

namespace EBEditor {
    public partial class AboutDialog : Window {
        public AboutDialog() {
            InitializeComponent();
        }
        /// <summary>
        /// Opens the link's absolute URI with the shell's default handler for that scheme.
        /// </summary>
        private void RequestNavigate_url(object sender, RequestNavigateEventArgs e) {
            Process.Start(e.Uri.AbsoluteUri);
        }
    }
}
