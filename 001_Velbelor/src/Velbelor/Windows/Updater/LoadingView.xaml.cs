using System.Windows;
using System.Windows.Controls;

namespace Velbelor.Windows.Updater
{
    /// <summary>
    /// Interaction logic for LoadingView.xaml
    /// </summary>
    public sealed partial class LoadingView : Window
    {
        /// <summary>
        /// Shown modally by Program.ShowLoading while the installer runs on a background task.
        /// </summary>
        public LoadingView() =>
            InitializeComponent();
    }
}
