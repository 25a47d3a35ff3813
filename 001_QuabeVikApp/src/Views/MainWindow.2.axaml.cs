using Avalonia.Controls;

namespace QuabeVik.App.Views
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            // Loads the XAML layout; its compiled bindings expect a MainViewModel DataContext.
            InitializeComponent();
        }
    }
}
