/*
 * Gives the main log view model its label and welcome text when it is constructed.
 */
using System.ComponentModel;
using System.Windows;

namespace mibelia.ViewModels
{
    public class MainViewModel : MIBELIAViewModelBase, INotifyPropertyChanged
    {

        public MainViewModel()
        {
            LabelText = "MIBELIA Main Log";
            LogText = "belteTro VR-Wall management utility\n\nWelcome.\n\n";
        }

        ~MainViewModel()
        {}
    }
}
