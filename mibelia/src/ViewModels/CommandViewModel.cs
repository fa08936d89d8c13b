/*
 * Starts the command log view model with its label and welcome text, and exposes a port-name list
 * that is swapped whole.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace mibelia.ViewModels
{
    public class CommandViewModel : MIBELIAViewModelBase
    {
        private List<string> _PortList;
        /// <summary>
        /// The lock object is static, so it is shared by every instance, and only the setter's
        /// reference swap takes it.
        /// </summary>
        private static readonly object _locker = new object();

        public List<string> PortList
        {
            get
            {
                return _PortList;
            }
            set
            {
                lock (_locker)
                {
                    _PortList = value;
                }
                this.OnPropertyChanged(new PropertyChangedEventArgs(""));
            }
        }

        public CommandViewModel()
        {
            LabelText = "MIBELIA Command Log";
            LogText = "belteTro VR-Wall management utility\n\nWelcome.\n\n";
        }
    }
}
