using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Ioc;
using CommonServiceLocator;
using Keysight.Infiniium.Apps.UsbTypeCIaController.ViewModels;

namespace Keysight.Infiniium.Apps.UsbTypeCIaController.ViewModels
{
    /// <summary>
    /// This class provides binded properties for all of the view models.
    /// </summary>
    internal class ViewModelLocator
    {
        /// <summary>
        /// This is the main view model.
        /// </summary>
        public MainViewModel Main
        {
            // Resolved through the service locator on every read, so MainViewModel must be
            // registered before the first access or GetInstance fails.
            get { return ServiceLocator.Current.GetInstance<MainViewModel>(); }
        }

        /// <summary>
        /// Initializes a new instance of the ViewModelLocator class.
        /// </summary>
        public ViewModelLocator()
        {
        }
    }
}
