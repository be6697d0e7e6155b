using System.Windows;

namespace TwainTestClient
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            // The DataContext is set first, so bindings find the view model as soon as the XAML
            // loads.
            this.DataContext = new MainWindowViewModel();
            InitializeComponent();
        }
    }
    
}
