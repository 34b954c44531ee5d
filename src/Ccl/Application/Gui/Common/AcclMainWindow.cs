using System.Windows;

namespace Ccl.Application.Gui.Common
{
    /// <summary>
    /// Base class of the applications' main windows.
    /// </summary>
    public class AcclMainWindow : Window
    {
    }
}
