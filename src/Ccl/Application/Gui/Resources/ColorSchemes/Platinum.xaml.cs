using System.Windows;

namespace Ccl.Application.Gui.Resources.ColorSchemes
{
    /// <summary>
    /// Interaction logic for Platinum.xaml
    /// </summary>
    public partial class Platinum : ResourceDictionary
    {
        /// <summary>
        /// Loads the resource dictionary defined in the matching XAML file.
        /// </summary>
        public Platinum()
        {
            InitializeComponent();
        }
    }
}
