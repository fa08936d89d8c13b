/*
 * Starts the RS232 manager log view model with its label and welcome text.
 */
namespace mibelia.ViewModels
{
    public class SerialManagerViewModel : MIBELIAViewModelBase
    {
        public SerialManagerViewModel()
        {
            LabelText = "MIBELIA RS232 Manager Log";
            LogText = "belteTro VR-Wall management utility\n\nWelcome.\n\n";
        }
    }
}
