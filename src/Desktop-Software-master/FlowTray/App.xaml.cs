using System.Windows;

namespace FlowTray
{
    public partial class App : Application
    {
    }
}
