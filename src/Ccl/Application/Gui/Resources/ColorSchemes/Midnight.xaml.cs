using System.Windows;

namespace Ccl.Application.Gui.Resources.ColorSchemes
{
    /// <summary>
    /// Interaction logic for Midnight.xaml
    /// </summary>
    public partial class Midnight : ResourceDictionary
    {
        /// <summary>
        /// Loads the resource dictionary defined in the matching XAML file.
        /// </summary>
        public Midnight()
        {
            InitializeComponent();
        }
    }
}
