using System.Windows;

namespace KBotTracker
{
    public partial class App : Application
    {
    }
}
