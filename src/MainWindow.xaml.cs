/*
 * A WPF window whose constructor only loads its XAML layout.
 */
namespace MXFederal {
    using System.Windows;

    public partial class MainWindow : Window {
        public MainWindow() {
            InitializeComponent();
        }
    }
}
