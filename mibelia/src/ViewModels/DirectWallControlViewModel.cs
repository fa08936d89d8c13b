/*
 * Maps a clicked button caption to a batch of configured commands. It sends that batch through the
 * connection object on a background thread and writes the returned answers into the log. Captions
 * are bindable strings, so ProcessButtonClick compares the clicked content with their current
 * values and picks the matching command list from n2sconfig. ButtonEnabled drives the command's
 * can-execute check: it is false until a connected object is assigned, is cleared while a batch
 * runs, and is set again after the answers are logged. n2sconfig must be set before a click
 * reaches ProcessButtonClick.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace mibelia.ViewModels {
    public class DirectWallControlViewModel : MIBELIAViewModelBase {
        private MIBELIAToCyrotix _mibeliaToCyrotix;
        /// <summary>
        /// Runs ProcessButtonClick with the button's content as the caption, and reports the
        /// current ButtonEnabled value as its can-execute result.
        /// </summary>
        private readonly DelegateCommand<String> _clickOnButtonCommand;
        private Boolean _buttonEnabled;
        /// <summary>
        /// Default captions. Each is compared by value with the clicked button's content, so a
        /// caption changed through its property must still equal the content the button sends for
        /// the click to select a batch.
        /// </summary>
        private String _sPowerON = "Power ON";
        private String _sPowerOFF = "Power OFF";
        private String _sPowerSTATE = "Power ?";
        private String _sBootCMDs = "Boot CMDs";

        private String _s3DON = "3D ON";
        private String _s3DOFF = "3D OFF";
        private String _s3DSTATE = "3D ?";

        private String _sBlankON = "VMute ON";
        private String _sBlankOFF = "VMute OFF";
        private String _sBlankSTATE = "VMute ?";

        private String _sEcoON = "Lamp ECO";
        private String _sEcoOFF = "Lamp NORMAL";
        private String _sEcoSTATE = "Lamp ?";

        /// <summary>
        /// Each view-mode caption maps to its own command list. The state query for this group is
        /// the only one that combines two lists.
        /// </summary>
        private String _sStereoReal = "Stereo Real";
        private String _sStereoDynamic = "Stereo Dynamic";
        private String _sMonoReal = "Mono Real";
        private String _sMonoDynamic = "Mono Dynamic";

        private String _sViewModeSTATE = "ViewMode ?";

        /// <summary>
        /// Buttons start disabled and are enabled only once mibeliaToCyrotix is set to an object
        /// that reports a connection count above zero.
        /// </summary>
        public DirectWallControlViewModel() {
            this.LogText = "3DInsight VR-Wall management utility\n\n";
            _buttonEnabled = false;
            _clickOnButtonCommand
                = new DelegateCommand<String>(s => {
                    ProcessButtonClick(s);
                }, s => ButtonEnabled);
        }

        public MIBELIAConfiguration n2sconfig { get; set; }

        /// <summary>
        /// Each assignment first disables the buttons, then enables them only for a non-null object
        /// whose GetConnectionCount is above 0. Assigning null or an object with no connections
        /// leaves every button disabled.
        /// </summary>
        public MIBELIAToCyrotix mibeliaToCyrotix {
            get { return _mibeliaToCyrotix; }
            set {
                _mibeliaToCyrotix = value;
                this.ButtonEnabled = false;
                if (_mibeliaToCyrotix != null && _mibeliaToCyrotix.GetConnectionCount > 0) {
                    ButtonEnabled = true;
                }
            }
        }

        /// <summary>
        /// Reads and writes the delay stored on n2sconfig. With no configuration the getter yields
        /// 0 and the setter drops the value without raising a change.
        /// </summary>
        public Int32 CommandDelay {
            get {
                if (n2sconfig != null) {
                    return n2sconfig.CommandDelay;
                }
                return 0;
            }
            set {
                if (n2sconfig != null) {
                    n2sconfig.CommandDelay = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("CommandDelay"));
                }
            }
        }

        public String SPowerON {
            get { return _sPowerON; }
            set { _sPowerON = value; OnPropertyChanged(new PropertyChangedEventArgs("SPowerON")); }
        }
        public String SPowerOFF {
            get { return _sPowerOFF; }
            set { _sPowerOFF = value; OnPropertyChanged(new PropertyChangedEventArgs("SPowerOFF")); }
        }
        public String SPowerSTATE {
            get { return _sPowerSTATE; }
            set { _sPowerSTATE = value; OnPropertyChanged(new PropertyChangedEventArgs("SPowerSTATE")); }
        }
        public String SBootCMDs {
            get { return _sBootCMDs; }
            set { _sBootCMDs = value; OnPropertyChanged(new PropertyChangedEventArgs("SBootCMDs")); }
        }

        public String S3DON {
            get { return _s3DON; }
            set { _s3DON = value; OnPropertyChanged(new PropertyChangedEventArgs("S3DON")); }
        }
        public String S3DOFF {
            get { return _s3DOFF; }
            set { _s3DOFF = value; OnPropertyChanged(new PropertyChangedEventArgs("S3DOFF")); }
        }
        public String S3DSTATE {
            get { return _s3DSTATE; }
            set { _s3DSTATE = value; OnPropertyChanged(new PropertyChangedEventArgs("S3DSTATE")); }
        }

        public String SBlankON {
            get { return _sBlankON; }
            set { _sBlankON = value; OnPropertyChanged(new PropertyChangedEventArgs("SBlankON")); }
        }
        public String SBlankOFF {
            get { return _sBlankOFF; }
            set { _sBlankOFF = value; OnPropertyChanged(new PropertyChangedEventArgs("SBlankOFF")); }
        }
        public String SBlankSTATE {
            get { return _sBlankSTATE; }
            set { _sBlankSTATE = value; OnPropertyChanged(new PropertyChangedEventArgs("SBlankSTATE")); }
        }

        public String SEcoON {
            get { return _sEcoON; }
            set { _sEcoON = value; OnPropertyChanged(new PropertyChangedEventArgs("SEcoON")); }
        }
        public String SEcoOFF {
            get { return _sEcoOFF; }
            set { _sEcoOFF = value; OnPropertyChanged(new PropertyChangedEventArgs("SEcoOFF")); }
        }
        public String SEcoSTATE {
            get { return _sEcoSTATE; }
            set { _sEcoSTATE = value; OnPropertyChanged(new PropertyChangedEventArgs("SEcoSTATE")); }
        }

        public String SMonoReal {
            get { return _sMonoReal; }
            set { _sMonoReal = value; OnPropertyChanged(new PropertyChangedEventArgs("SMonoReal")); }
        }
        public String SMonoDynamic {
            get { return _sMonoDynamic; }
            set { _sMonoDynamic = value; OnPropertyChanged(new PropertyChangedEventArgs("SMonoDynamic")); }
        }
        public String SStereoReal {
            get { return _sStereoReal; }
            set { _sStereoReal = value; OnPropertyChanged(new PropertyChangedEventArgs("SStereoReal")); }
        }
        public String SStereoDynamic {
            get { return _sStereoDynamic; }
            set { _sStereoDynamic = value; OnPropertyChanged(new PropertyChangedEventArgs("SStereoDynamic")); }
        }
        public String SViewModeSTATE {
            get { return _sViewModeSTATE; }
            set { _sViewModeSTATE = value; OnPropertyChanged(new PropertyChangedEventArgs("SViewModeSTATE")); }
        }

        public DelegateCommand<String> ClickOnButtonCommand { get { return _clickOnButtonCommand; } }

        /// <summary>
        /// Raising CanExecuteChanged makes bound buttons query the command again, which is what
        /// visibly enables or disables them. The setter raises no PropertyChanged of its own.
        /// </summary>
        public Boolean ButtonEnabled {
            get { return _buttonEnabled; }
            set {
                _buttonEnabled = value;
                if (_clickOnButtonCommand != null) {
                    _clickOnButtonCommand.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Runs on the task started by ProcessButtonClick. processCommand runs on a separate thread
        /// that is joined here, so getAnswers is read only after the whole batch returns. Each
        /// answer pair ("A", "B") is logged as "\t --&gt; A: B \n".
        /// </summary>
        private void processCommandsThread(String commands) {
            Thread t = new Thread(() => mibeliaToCyrotix.processCommand(commands));
            t.Start();
            t.Join();
            foreach (var answerPair in mibeliaToCyrotix.getAnswers()) {
                this.LogText += String.Format("\t --> {0}: {1} \n", answerPair.Item1, answerPair.Item2);
            }

            this.LogText += String.Format("Finished.\n\n");

            // Re-enabling the buttons here ends the batch, so a new click is accepted only after
            // the answers and "Finished." are in the log.
            this.ButtonEnabled = true;
        }

        /// <summary>
        /// Joins the list with single spaces: ["A","B","C"] becomes "A B C", and a single item is
        /// returned as is. An empty list gives String.Empty, which ProcessButtonClick treats as
        /// having no batch to send.
        /// </summary>
        private String stringArrayToSingleString(List<String> sa) {
            if (sa.Count() > 1)
                return sa.Aggregate((a, b) => a + " " + b);
            else if (sa.Count() == 1)
                return sa[0];
            else return String.Empty;
        }

        private void ProcessButtonClick(String buttonContent) {
            // Disabled before any batch is chosen. When no caption matches or the batch is empty,
            // they are enabled again at once, as there is no batch to wait for.
            ButtonEnabled = false;
            // The checks below are separate ifs, not else-ifs. If two captions hold the same text,
            // the later match in this order overwrites the earlier batch.
            String _commands = String.Empty;

            if (buttonContent == SPowerON) {
                _commands = stringArrayToSingleString(n2sconfig.CmdsPOWERON);
            }
            if (buttonContent == SPowerOFF) {
                _commands = stringArrayToSingleString(n2sconfig.CmdsPOWEROFF);
            }
            if (buttonContent == SPowerSTATE) {
                _commands = stringArrayToSingleString(n2sconfig.CmdsGETPOWERSTATE);
            }
            // The boot button sends the PowerONCommands list, which is separate from the
            // CmdsPOWERON list used by the Power ON caption.
            if(buttonContent == SBootCMDs) {
                _commands = stringArrayToSingleString(n2sconfig.PowerONCommands);
            }

            if (buttonContent == S3DON) {
                _commands = stringArrayToSingleString(n2sconfig.Cmds3DON);
            }
            if (buttonContent == S3DOFF) {
                _commands = stringArrayToSingleString(n2sconfig.Cmds3DOFF);
            }
            // The 3D state query sends the same CmdsGETSTEREOMODE list that the view-mode query
            // below starts with.
            if (buttonContent == S3DSTATE) {
                _commands = stringArrayToSingleString(n2sconfig.CmdsGETSTEREOMODE);
            }

            if (buttonContent == SBlankON) {
                _commands = stringArrayToSingleString(n2sconfig.CmdsBLANK);
            }
            if (buttonContent == SBlankOFF) {
                _commands = stringArrayToSingleString(n2sconfig.CmdsUNBLANK);
            }
            if (buttonContent == SBlankSTATE) {
                _commands = stringArrayToSingleString(n2sconfig.CmdsGETBLANKSTATE);
            }

            if (buttonContent == SEcoON) {
                _commands = stringArrayToSingleString(n2sconfig.CmdsLAMPMODEECO);
            }
            if (buttonContent == SEcoOFF) {
                _commands = stringArrayToSingleString(n2sconfig.CmdsLAMPMODENORMAL);
            }
            if (buttonContent == SEcoSTATE) {
                _commands = stringArrayToSingleString(n2sconfig.CmdsGETLAMPMODE);
            }

            if (buttonContent == SMonoReal) {
                _commands = stringArrayToSingleString(n2sconfig.CmdsMONOREAL);
            }
            if (buttonContent == SMonoDynamic) {
                _commands = stringArrayToSingleString(n2sconfig.CmdsMONODYNAMIC);
            }
            if (buttonContent == SStereoReal) {
                _commands = stringArrayToSingleString(n2sconfig.CmdsSTEREOREAL);
            }
            if (buttonContent == SStereoDynamic) {
                _commands = stringArrayToSingleString(n2sconfig.CmdsSTEREODYNAMIC);
            }
            // Builds a new list, so the configured lists are not altered. Stereo-mode queries come
            // first, then image-mode queries, all sent as one batch: ["X"] and ["Y","Z"] give "X Y
            // Z".
            if (buttonContent == SViewModeSTATE) {
                var cmdSte = new List<String>(n2sconfig.CmdsGETSTEREOMODE);
                cmdSte.AddRange(n2sconfig.CmdsGETIMAGEMODE);
                _commands = stringArrayToSingleString(cmdSte);
            }

            // The joined batch is logged before sending. The work then runs on a task, so the
            // click handler returns at once while processCommandsThread waits for the answers, and
            // ButtonEnabled stays false until that method finishes.
            if (!String.IsNullOrEmpty(_commands)) {
                this.appendLogText(String.Format("Processing command(s): {0}\n", _commands));
                Task t = new Task(() => processCommandsThread(_commands));
                t.Start();
            }
            else {
                ButtonEnabled = true;
            }
        }

    }
}
