/*
 * WPF application object that Program's windows mode creates and runs.
 */
namespace MXFederal {
    using System.Windows;

    public partial class App : System.Windows.Application {
        public App() {
            InitializeComponent();
        }
    }
}
