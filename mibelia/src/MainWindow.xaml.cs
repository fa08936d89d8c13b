using Microsoft.Win32;
using mibelia.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Effects;
using System.Windows.Shell;
using System.Management;
using System.IO.Ports;
using System.Windows.Input;
using System.Diagnostics;
using System.Threading;
using Timer = System.Timers.Timer;

using System.Windows.Controls;

namespace mibelia
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region private Members

        /// <summary>
        /// Loaded in initTimerTick on the timer thread, so handlers that fire before that tick
        /// would find it null.
        /// </summary>
        private MIBELIAConfiguration mibeliaConfig;
        private MIBELIAToAVR mibeliaToAVR;
        private MIBELIAToSanyo mibeliaToSanyo;
        private MIBELIAToCyrotix mibeliaToCyrotix;
        private MIBELIASerialPortManager serialPortManager;
        /// <summary>
        /// Set only from the /VRWall_ON argument and never cleared, so the power-on sequence runs
        /// at most once per start.
        /// </summary>
        private static bool powerONMode = false;
        Timer initTimer;
        Timer powerONTimer;
        /// <summary>
        /// Records the last non-minimized state so that showing the window from the tray brings
        /// back Normal or Maximized instead of Minimized.
        /// </summary>
        private System.Windows.WindowState lastWindowState = System.Windows.WindowState.Minimized;

        #endregion
        #region public Members

        public ViewModels.MainViewModel mainViewModel = new ViewModels.MainViewModel();
        public ViewModels.CommandViewModel commandViewModel = new ViewModels.CommandViewModel();
        public ViewModels.AVRViewModel avrViewModel = new ViewModels.AVRViewModel();
        public ViewModels.SnakeViewModel snakeViewModel = new ViewModels.SnakeViewModel();
        public ViewModels.SerialManagerViewModel serialManagerViewModel = new ViewModels.SerialManagerViewModel();
        public ViewModels.DirectWallControlViewModel directWallControlViewModel = new ViewModels.DirectWallControlViewModel();

        #endregion public Members


        #region Constructor

        /// <summary>
        /// DataContext is set before InitializeComponent so that the first binding pass already
        /// sees the main view model.
        /// </summary>
        public MainWindow()
        {
            // first set the Default View to MainViewmodel 
            DataContext = mainViewModel;

            // Main Init 
            InitializeComponent();

            // a little delay until everything is set up 
            initTimer = new Timer(100 /* ms */);
            // System.Timers.Timer raises Elapsed on a thread-pool thread, so initTimerTick runs
            // off the UI thread and UI access must go through the Dispatcher.
            initTimer.Elapsed += initTimerTick;
            // One-shot timer; the Stop in the handler is a second guard against running the init
            // twice.
            initTimer.AutoReset = false;
            initTimer.Enabled = true;

            initTimer.Start();
        }

        /// <summary>
        /// Runs on a thread-pool thread after AVRTimeOut + 500 ms. The Thread.Sleep calls here
        /// block only that thread, not the UI.
        /// </summary>
        private void powerONTimerTick(Object source, System.Timers.ElapsedEventArgs e)
        {
            powerONTimer.Stop();

            if (powerONMode == true)
            {
                // activate CoreBreakers

                mainViewModel.LogText += $"Powering UP ...\n";

                if ( (mibeliaConfig.AVRCommunicationMethod > 0) && (mibeliaToAVR != null) )
                {
                     // The lamp is switched on before any projector command is sent.
                     mibeliaToAVR.processCommand("LAMP on");
                }

                // Aggregate without a seed throws InvalidOperationException on an empty list, so
                // CmdsPOWERON needs at least one entry whatever the communication method is.
                // Example: ["PWR", "ON"] gives "PWR ON".
                String sendCmd = mibeliaConfig.CmdsPOWERON.Aggregate((a, b) => a + " " + b);
                switch (mibeliaConfig.CommunicationMethod)
                {
                    case (0): // control via Serial RS232 hardware
                    case (1):  // Sanyo-VPL mode
                    case (2):  // Panasonic-ET-UW mode
                        break;
                    case (4): // control via SerialTCP
                    case (5): // control via Serial RS232 hardware
                        if ((mibeliaToCyrotix != null) && (sendCmd.Length > 0))
                        {
                            mibeliaToCyrotix.processCommand(sendCmd);
                        }
                        break;
                }

                // Same rule for PowerONCommands: it must not be empty, or the join throws before
                // the length check.
                sendCmd = mibeliaConfig.PowerONCommands.Aggregate((a, b) => a + " " + b);
                if (sendCmd.Length > 0)
                {
                    // Integer division, so a PowerONDelay of 2500 ms is shown as "Waiting 2s".
                    mainViewModel.LogText += $"Waiting {(mibeliaConfig.PowerONDelay / 1000)}s for PowerUP ...";
                    Thread.Sleep(mibeliaConfig.PowerONDelay);
                    mainViewModel.LogText += $"OK\n\n";

                    mainViewModel.LogText += $"Sending initial commands to projectors\n";
                    switch (mibeliaConfig.CommunicationMethod)
                    {
                        case (0): // control via Serial RS232 hardware
                        case (1): // Sanyo-VPL
                        case (2): // Panasonic-ET
                        case (3): // Vivitek
                            // not implemented for these projectors
                            break;
                        case (4): // control via SerialTCP
                        case (5): // control via Serial RS232 hardware
                            // method 5 has no manager until the first projector port is found
                            if (mibeliaToCyrotix == null)
                            {
                                break;
                            }
                            mibeliaToCyrotix.processCommand(sendCmd);

                            foreach (Tuple<string, string> entry in mibeliaToCyrotix.getAnswers())
                            {
                            }

                            break;
                    }

                }

                mainViewModel.LogText += $"\nThe system is ready.\n\n";
            }
        }
        #endregion
        #region Eventhandler for Init and Threadinitilization

        /// <summary>
        /// Runs once, 100 ms after construction, on a thread-pool thread. Order matters here:
        /// configuration first, then the managers, then event subscriptions, then discovery.
        /// </summary>
        private void initTimerTick(Object source, System.Timers.ElapsedEventArgs e)
        {
            initTimer.Stop();

            // Checking the Main toggle keeps the menu in step with the DataContext chosen in the
            // constructor.
            ButtonMain.Dispatcher.Invoke(delegate
            {
                ButtonMain.Focus();
                ButtonMain.IsChecked = true;
            });

            // check for arguments (starting VRWall CoreBreakers)
            string[] args = Environment.GetCommandLineArgs();
            // Arguments are compared exactly and are case-sensitive, for example "/VRWall_ON".
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "/VRWall_ON")
                {
                    powerONMode = true;
                }

                if (args[i] == "/Minimized")
                {
                    Dispatcher.Invoke(delegate
                    {
                        WindowState = System.Windows.WindowState.Minimized;
                    });
                }

            }


            // Read the Config-Settings and fill the Configuration Viewmodel.
            // bring in the  AppendFunc 
            mibeliaConfig = new MIBELIAConfiguration("config.cfg",
                                             new appendToLogFunc(mainViewModel.appendLogText));


            // the Serial Port Manager is only started for the communication methods
            // that need a serial port discovery (not for projectors using TCP)
            if (mibeliaConfig.CommunicationMethod == 0)
            {
                // commmethod Serial
                // serial RS232 hardware ports is used it starts a single threaded worker that will
                // build a serial port list dynamically
                //
                //
                serialPortManager = new MIBELIASerialPortManager(mibeliaConfig,
                                                             new appendToLogFunc(
                                                             serialManagerViewModel.appendLogText));
                // For method 0 the projector manager is created in SanyoListChanged once ports
                // are found.
                serialPortManager.SanyoChanged += new MIBELIASerialPortManager.SanyoListChangedEventhandler(SanyoListChanged);
            }
            
            if (mibeliaConfig.CommunicationMethod == 3)
            {
                // vivitek from RS232 also use the serialport discovery!
                if (serialPortManager == null)
                {
                    serialPortManager = new MIBELIASerialPortManager(mibeliaConfig,
                                                                 new appendToLogFunc(
                                                                 serialManagerViewModel.appendLogText));
                }
                // Vivitek ports are reported through their own event.
                serialPortManager.VivitekChanged += new MIBELIASerialPortManager.VivitekListChangedEventhandler(VivitekListChanged);
            }

            if (mibeliaConfig.CommunicationMethod == 4)
            {
                // commmethod SerialTCP ( from LAN )
                //
                //
                logStringList("Starting the commumication manager using the configured port(s): ",
                                mibeliaConfig.BeamerSerialPorts);

                // For method 4 the projector manager starts at once with the configured ports; it
                // does not wait for discovery.
                mibeliaToCyrotix = new MIBELIAToCyrotix(mibeliaConfig,
                                                new appendToLogFunc(commandViewModel.appendLogText));
                if (mibeliaToCyrotix != null)
                    mainViewModel.LogText += $"Commumication manager is running.\n\n";
                else
                    mainViewModel.LogText += $"Commumication manager startup FAILED!\n\n";
            }

            if (mibeliaConfig.CommunicationMethod == 5)
            {
                // commmethod SerialDevice ( via RS232 hardware )
                //
                // Detect Serial Ports - for projectors
                //
                if (serialPortManager == null)
                {
                    serialPortManager = new MIBELIASerialPortManager(mibeliaConfig,
                                                                 new appendToLogFunc(
                                                                 serialManagerViewModel.appendLogText));
                }
                // For method 5 the projector manager is created lazily in CyrotixListChanged once
                // ports are found.
                serialPortManager.CyrotixChanged += new MIBELIASerialPortManager.CyrotixListChangedEventhandler(CyrotixListChanged);
            }


            // different Commmethod: Panasonic-ETxxx (+Sanyo-VPL) with a startup for only TCP port mibeliaToSanyo
            if (mibeliaConfig.CommunicationMethod == 2)
            {
                // commmethod SanyoVPL-PanasonicET LAN
                //
                //
                logStringList("Starting the commumication manager using the configured IP address(es): ",
                                mibeliaConfig.BeamerIPs);

                mibeliaToSanyo = new MIBELIAToSanyo(mibeliaConfig,
                                            new appendToLogFunc(commandViewModel.appendLogText));
                if (mibeliaToSanyo != null)
                    mainViewModel.LogText += $"Commumication manager is running.\n\n";
                else
                    mainViewModel.LogText += $"Commumication manager startup FAILED!\n\n";
            }

            // prepare AVR communication
            if (mibeliaConfig.AVRCommunicationMethod == 1)
            {
                // commmethod Serial
                // serial RS232 hardware ports is used it starts a single threaded worker that will
                // build a serial port list dynamically
                //
                logStringList("Starting the AVR commumication manager using the configured port(s): ",
                                mibeliaConfig.AVRPorts);

                // AVR method 1 uses the configured AVRPorts directly. Every other AVR method falls
                // into the discovery branch below.
                mibeliaToAVR = new MIBELIAToAVR(mibeliaConfig,
                                        new appendToLogFunc(avrViewModel.appendLogText));
                mibeliaToAVR.Connect();
                if (mibeliaConfig != null)
                    mainViewModel.LogText += $"AVR commumication manager is running.\n\n";
                else
                {
                    mainViewModel.LogText += $"AVR commumication manager startup FAILED!\n\n";
                }

            }
            else // communication with AVR uses the USB port
            {
                // commmethod SerialDevice ( via RS232 hardware )
                //
                // Detect Serial Ports - for the AVR
                //
                if (serialPortManager == null)
                {
                    // Reached for every AVR method except 1, so a serial port manager exists
                    // unless AVR method is 1 and projector method is 2 or 4.
                    serialPortManager = new MIBELIASerialPortManager(mibeliaConfig,
                                                                 new appendToLogFunc(
                                                                 serialManagerViewModel.appendLogText));
                }
                // avrListChanged acts only when AVRCommunicationMethod > 1, so with method 0 this
                // subscription logs nothing and creates nothing.
                serialPortManager.AVRChanged += new MIBELIASerialPortManager.AVRListChangedEventhandler(avrListChanged);
            }

            // logging
            // Discover Serialdevices (if used)
            if (serialPortManager != null)
            {
                mainViewModel.LogText += $"Starting the Serial Port Manager ... OK\n";
                mainViewModel.LogText += $"Detecting hardware serial ports ... \n\n";

                // Runs after all subscriptions so that the port changes reported by the first
                // discovery reach their handlers.
                serialPortManager.DiscoverSerialDevices();
            }

            // we have to fill the Configuration and Commmanager reference in the direct wall control tab
            directWallControlViewModel.n2sconfig = mibeliaConfig;
            directWallControlViewModel.mibeliaToCyrotix = mibeliaToCyrotix;


            if (powerONMode == true)
            {
                // Integer division: an AVRTimeOut of 2500 is shown as 2 seconds, while the timer
                // waits 3000 ms.
                mainViewModel.LogText += $"Booting the VRWall projectors in {mibeliaConfig.AVRTimeOut / 1000} seconds.\n\n";

                // start a short timer to wait for all groups to come up and attach them to the commin manager
                powerONTimer = new Timer(mibeliaConfig.AVRTimeOut + 500 /* ms */);
                powerONTimer.Elapsed += powerONTimerTick;
                powerONTimer.AutoReset = false;
                powerONTimer.Enabled = true;
                powerONTimer.Start();

                // do not show the Application at startup if /VRWall_ON is enabled
                // one side effect: there is no taskbar icon for hiding and restarting the mch
                // but this is what we want in most cases: startup as a background task
                this.Dispatcher.BeginInvoke(new Action(() => { this.Hide(); }));
            }


        }
        #endregion
        #region logging

        /// <summary>
        /// On an empty list only "  --&gt; NONE." is written and the header is dropped. Example:
        /// header + "COM3 COM4 \n".
        /// </summary>
        private void logStringList(string header, List<string> list)
        {
            if (list.Count > 0)
            {
                mainViewModel.LogText += header;
                foreach (var port in list)
                {
                    mainViewModel.LogText += $"{port} ";
                }
                mainViewModel.LogText += "\n";
            }
            else
            {
                mainViewModel.LogText += $"  --> NONE. \n";
            }
        }
        #endregion 

        #region event handler for port list changes


        /// <summary>
        /// Raised by the serial port manager whenever the detected AVR ports change. The first
        /// non-empty change creates and connects MIBELIAToAVR; later changes hand over the new port
        /// list.
        /// </summary>
        public void avrListChanged(Object sender, EventArgs e)
        {
            if (mibeliaConfig.AVRCommunicationMethod > 1)
            {
                // discovered Portlist
                mibeliaConfig.DynamicAVRPorts.Clear();
                // DynamicAVRPorts is rebuilt from scratch each time, so ports that have gone are
                // dropped.
                foreach (var port in serialPortManager.activeAVRPorts)
                    mibeliaConfig.DynamicAVRPorts.Add(port);

                // situation: at the last call we got an empty list of AVR Ports => mibeliaToAVR is null
                // and therefore we didn't have an communication object mibeliaToAVR allocated.
                // but because we detected new ones .. start the Communications Manager
                //
                if (mibeliaToAVR == null)
                {
                    logStringList("Starting the AVR commumication manager using the autodetected port(s): ",
                                        mibeliaConfig.DynamicAVRPorts);

                    mibeliaToAVR = new MIBELIAToAVR(mibeliaConfig,
                                            new appendToLogFunc(avrViewModel.appendLogText));
                    mibeliaToAVR.Connect();
                    if (mibeliaConfig != null)
                        mainViewModel.LogText += $"AVR commumication manager is running.\n\n";
                    else
                        mainViewModel.LogText += $"AVR commumication manager startup FAILED!\n\n";

                }
                else // re-use Communication manager with new portlist
                {
                    logStringList("Updating the AVR commumication manager with recently autodetected port(s): ",
                                        mibeliaConfig.DynamicAVRPorts);

                    mibeliaToAVR.UpdateAVRPortList(mibeliaConfig.DynamicAVRPorts);

                    mainViewModel.LogText += $"AVR commumication manager update complete.\n\n";
                }

            }
        }
        /// <summary>
        /// Mirrors CyrotixListChanged for the Sanyo/Panasonic/Canon ports of communication method 0:
        /// the first list starts MIBELIAToSanyo, later lists update it.
        /// </summary>
        public void SanyoListChanged(Object sender, EventArgs e)
        {
            logStringList("New Sanyo/Panasonic/Canon Portlist detected: ", serialPortManager.activeSanyoPorts);

            // discovered Portlist
            mibeliaConfig.DynamicBeamerSerialPorts.Clear();
            foreach (var port in serialPortManager.activeSanyoPorts)
                mibeliaConfig.DynamicBeamerSerialPorts.Add(port);

            if (mibeliaToSanyo == null)
            {
                mainViewModel.LogText += $"Starting Sanyo/Panasonic/Canon commumication manager... ";

                mibeliaToSanyo = new MIBELIAToSanyo(mibeliaConfig,
                                            new appendToLogFunc(commandViewModel.appendLogText));
                mibeliaToSanyo.Connect();

                mainViewModel.LogText += $"OK \n\n";
            }
            else // re-use Communication manager with new portlist
            {
                mibeliaToSanyo.UpdateSanyoPortList(mibeliaConfig.DynamicBeamerSerialPorts);

                mainViewModel.LogText += $"Sanyo/Panasonic/Canon commumication manager update complete.\n\n";
            }
        }

        /// <summary>
        /// Logs the list on one line, for example "COM5 COM6 ".
        /// </summary>
        public void VivitekListChanged(Object sender, EventArgs e)
        {
            // the portlist is alerady in N2VivitekConfiguration object, but we need to discover new ports
            // in regular intervals to allow RS232 Hotplugging.
            mainViewModel.LogText += "Change in Vivitek List - new list: ";

            // log current portlist
            var t = String.Empty;
            foreach (var port in serialPortManager.activeVivitekPorts)
            {
                t += $"{port} ";
            }
            mainViewModel.LogText += t;
            mainViewModel.LogText += "\n";
        }


        /// <summary>
        /// Mirrors avrListChanged for the projector ports and acts only in communication method 5.
        /// </summary>
        public void CyrotixListChanged(Object sender, EventArgs e)
        {


            if (mibeliaConfig.CommunicationMethod == 5)
            {
                // discovered Portlist
                mibeliaConfig.DynamicBeamerSerialPorts.Clear();
                foreach (var port in serialPortManager.activeCyrotixPorts)
                    mibeliaConfig.DynamicBeamerSerialPorts.Add(port);

                // situation: at the last call we got an empty list of Projector Ports => n2ToCyrotix is null
                // and therefore we didn't have an communication object mibeliaToCyrotix allocated.
                // but because we detected new ones V2P boxes .. start the Communications Manager
                //
                if (mibeliaToCyrotix == null)
                {
                    logStringList("Starting the projector commumication manager using the autodetected port(s): ",
                                        mibeliaConfig.DynamicBeamerSerialPorts);

                    mibeliaToCyrotix = new MIBELIAToCyrotix(mibeliaConfig,
                                                    new appendToLogFunc(commandViewModel.appendLogText));
                    // Connect is called explicitly here, unlike the method 4 start-up in
                    // initTimerTick.
                    mibeliaToCyrotix.Connect();
                    if (mibeliaConfig != null)
                        mainViewModel.LogText += $"Projector commumication manager is running.\n\n";
                    else
                        mainViewModel.LogText += $"Projector commumication manager startup FAILED!\n\n";

                }
                else // re-use Communication manager with new portlist
                {
                    logStringList("Updating the projector commumication manager with recently autodetected port(s): ",
                                        mibeliaConfig.DynamicBeamerSerialPorts);

                    mibeliaToCyrotix.UpdateCyrotixPortList(mibeliaConfig.DynamicBeamerSerialPorts);

                    mainViewModel.LogText += $"Projector commumication manager update complete.\n\n";
                }

            }
        }


        #endregion


        #region FormEvents
        // bring the Application to top after the System processes an event like 
        // external restart from the MCH-Exe

        public void BringToForeground()
        {
            // A hidden window must be shown and restored before Activate can bring it forward.
            if (this.WindowState == System.Windows.WindowState.Minimized || this.Visibility == System.Windows.Visibility.Hidden)
            {
                this.Show();
                this.WindowState = System.Windows.WindowState.Normal;
            }

            // According to some sources these steps gurantee that an app will be brought to foreground.
            this.Activate();
            // Toggling Topmost raises the window above the others without leaving it pinned on
            // top.
            this.Topmost = true;
            this.Topmost = false;
            this.Focus();
        }


        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Stops the AVR manager when the window closes; the projector managers are not stopped
            // here.
            if (mibeliaToAVR != null)
                mibeliaToAVR.Stop();
        }
        #endregion

        //**************************************************************************
        // Taskbar Methods to hide window into taskbar
        //**************************************************************************

        #region Taskbar Methods

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            // Seeds the restore state with the state set in XAML.
            this.lastWindowState = this.WindowState;
        }

        protected override void OnStateChanged(EventArgs e)
        {
            // Minimizing hides the window, leaving only the tray icon. lastWindowState is not
            // updated, so it keeps the state from before minimizing.
            if (WindowState == System.Windows.WindowState.Minimized)
            {         
                this.Hide();
            }
            else
            {
                this.lastWindowState = WindowState;
            }
        }

        private void OnVisibilityClick(object sender, RoutedEventArgs e)
        {
            // Toggles the tray icon itself, not the window.
            notifyIcon.Visibility = (notifyIcon.Visibility == Visibility.Visible) ? Visibility.Collapsed : Visibility.Visible;
        }

        private void ShowHideMainWindow()
        {
            if (this.Visibility == Visibility.Hidden)
            {
                this.Show();
                // Restores the state saved before hiding, never Minimized, because OnStateChanged
                // does not store that state.
                this.WindowState = this.lastWindowState;
            }
            else
            {
                this.lastWindowState = this.WindowState;
                this.Hide();
            }
        }

        private void OnNotifyIconDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Only a left double-click toggles the window.
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
            {
                ShowHideMainWindow();
            }
        }

        private void OnShowHideClick(object sender, RoutedEventArgs e)
        {
            ShowHideMainWindow();
        }

        private void OnExitClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
        #endregion

        #region Controlling the Applicationbehaviour

        private void OnShutdownWall_Click(object sender, RoutedEventArgs e)
        {
            // Both the menu button and the tray menu come here, so the confirmation always appears
            // first.
            var result = MessageBox.Show("Shutdown VR-Wall", "Question",
                                          MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                // switch off lighting!
                if ((mibeliaConfig.AVRCommunicationMethod > 0) && (mibeliaToAVR != null))
                {
                    // When an AVR link exists, only the lamp is switched off; the projector
                    // power-off commands are sent only in the else branch.
                    mibeliaToAVR.processCommand("LAMP off");
                    // The 1 s pause gives the lamp command time to go out before shutdown starts.
                    System.Threading.Thread.Sleep(1000);
                    // Windows shutdown with a 10 s delay, which leaves time for this application
                    // to close.
                    Process.Start("Shutdown", "-s -t 10");
                    Close();
                }
                else
                {
                    switch (mibeliaConfig.CommunicationMethod)
                    {
                        case (4): // control via SerialTCP
                        case (5): // control via Serial RS232 hardware
                            // CmdsPOWEROFF must not be empty for methods 4 and 5, or Aggregate
                            // throws before anything is sent.
                            String sendCmd = mibeliaConfig.CmdsPOWEROFF.Aggregate((a, b) => a + " " + b);
                            if (mibeliaToCyrotix != null)
                                mibeliaToCyrotix.processCommand(sendCmd);
                            break;

                        case (0):  // control via Serial RS232 hardware
                            break;

                        case (1):  // control via Sanyo-VPL 
                        case (2):  // control via Panasonic-ET
                        case (3):  // Vivitek x200 series
                            break;
                    }

                    System.Threading.Thread.Sleep(1000);
                    Process.Start("Shutdown", "-s -t 10");

                    // close app!
                    System.Threading.Thread.Sleep(1000);
                    Close();
                }
               }
        }


         private void buttonCallBack_Click(object sender, RoutedEventArgs e)
            {
            // The Shutdown path also passes its sender on, so sender is always a menu ToggleButton
            // here.
            var showbutton = (System.Windows.Controls.Primitives.ToggleButton)sender;

            // Every child of StackPanelMainMenu is cast to ToggleButton; a child of any other type
            // would throw InvalidCastException.
            foreach (System.Windows.Controls.Primitives.ToggleButton button in StackPanelMainMenu.Children)
                {
                    // Buttons are matched by Content, so two buttons with the same caption would
                    // both stay checked.
                    if (button.Content != showbutton.Content)
                        {
                        button.IsChecked = false;
                    }
                }

                // exit command button
                if (showbutton == ButtonExit)
                {
                    Close();
                    return;
                }

                if (showbutton == ButtonShutdown)
                {

                OnShutdownWall_Click(sender, e);
                return;
                }

                if (showbutton == ButtonMain)
                {
                    // The ContentControl is bound to the DataContext, so switching the view model
                    // switches the visible page.
                    this.DataContext = mainViewModel;
                }
                if (showbutton == ButtonCommand)
                {
                    this.DataContext = commandViewModel;
                }

                if (showbutton == ButtonAVR)
                {
                    this.DataContext = avrViewModel;
                }
                if (showbutton == ButtonSnake)
                {
                    this.DataContext = snakeViewModel;
                }
                if (showbutton == ButtonRS232)
                {
                    this.DataContext = serialManagerViewModel;
                }

                if (showbutton == ButtonControl)
                {
                    this.DataContext = directWallControlViewModel;
                }

            }


            #endregion
        }
}
