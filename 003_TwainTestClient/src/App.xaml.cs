using System.Windows;

namespace TwainTestClient
{
    public partial class App : Application
    {
    }
}
