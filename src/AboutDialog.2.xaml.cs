using System.Windows;
using System.Windows.Controls;

namespace EBEditor
{
    /// <summary>
    /// AboutDialog.xaml の相互作用ロジック
    /// </summary>
    public partial class AboutDialog : Window
    {
        /// <summary>
        /// The build text is set by the owner window after construction.
        /// </summary>
        public AboutDialog()
        {
            InitializeComponent();
        }
    }
}
