using System;
using System.Reflection;
using Ccl.Application.Gui.Common;
using Keysight.Infiniium.Apps.UsbTypeCIaController.ViewModels;

namespace Keysight.Infiniium.Apps.UsbTypeCIaController.Windows
{
    /// <summary>
    ///     Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : AcclMainWindow
    {
        /// <summary>
        ///     Initializes a new instance of the MainWindow class.
        /// </summary>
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

            // Taken once after InitializeComponent, so the window keeps the same view model
            // instance for its lifetime.
            mMainViewModel = new ViewModelLocator().Main;
        }

        /// <summary>
        /// This is invoked when the main application has been shown.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnContentRendered(EventArgs e)
        {
            // The base call comes first so the window finishes its rendered handling before the
            // view model reacts.
            base.OnContentRendered(e);
            // Called only after the content has rendered, so the view model starts its work with
            // the window already shown.
            mMainViewModel.ApplicationShown();
        }

        /// <summary>
        /// This is the viewmodel for the main windows.
        /// </summary>
        private MainViewModel mMainViewModel;
    }
}
