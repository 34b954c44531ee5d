using System.Reflection;
using Keysight.Infiniium.Apps.UsbTypeCIaController.ViewModels;
using Microsoft.Win32;

namespace Keysight.Infiniium.Apps.UsbTypeCIaController.Windows
{
    internal partial class MainWindow
    {
        public MainWindow()
        {
            InitializeComponent();

            Title += " ";
            Title += new AssemblyName(Assembly.GetExecutingAssembly().FullName).Version;

            // The locator comes from the window's own resources, so it exists only after
            // InitializeComponent has loaded them.
            ViewModelLocator viewModelLocator = ((ViewModelLocator)Resources["Locator"]);
            DataContext = viewModelLocator.Main;
            // The combo box is given the same view model explicitly, so it binds to Main whatever
            // DataContext its container has.
            OperationSelectionComboBox.DataContext = viewModelLocator.Main;
        }
    }
}
