using System.Windows;

namespace DorteTia
{
    public partial class App : Application
    {
    }
}
