using System.Windows;
using System.Windows.Controls;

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

        /// <summary>
        /// Runs the view model's command for the chosen source, which lists that source's files.
        /// </summary>
        private void TwainSources_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ((MainWindowViewModel)this.DataContext).SelectedTwainSourceChangedCommand.Execute(null);
        }
    }
    
}
