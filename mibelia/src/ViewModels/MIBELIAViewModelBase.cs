/*
 * Holds bindable UI state and command plumbing for WPF views. The abstract base exposes three
 * string properties; each setter writes its field under a lock shared by every derived view model,
 * then raises PropertyChanged outside the lock on the caller's thread. DelegateCommand adapts an
 * action and an optional predicate to ICommand, casting the untyped command parameter to T.
 * RaiseCanExecuteChanged moves its notifications onto the UI dispatcher.
 */
using System;
using System.Windows.Input;
using System.ComponentModel;
using System.Windows;

namespace mibelia.ViewModels
{
    public abstract class MIBELIAViewModelBase : INotifyPropertyChanged
    {
        /// <summary>
        /// IconText starts with a fixed prompt, while LogText and LabelText start null until first
        /// set.
        /// </summary>
        private string _IconText = "Doubleclick to open";
        private string _LogText;
        private string _LabelText;
        /// <summary>
        /// Static, so all view models derived from this base share one lock. Only field writes are
        /// locked; notifications are raised outside it.
        /// </summary>
        private static readonly object _locker = new object();

        protected MIBELIAViewModelBase()
        {

        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// With no subscribers this does nothing, so setters are harmless before any binding
        /// attaches.
        /// </summary>
        protected virtual void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, e);
            }
        }

        public string IconText
        {
            get
            {
                return _IconText;
            }
            set
            {
                lock (_locker)
                {
                    _IconText = value;
                }
                this.OnPropertyChanged(new PropertyChangedEventArgs("IconText"));
            }
        }

        public string LogText
        {
            get
            {
                return _LogText;
            }
            set
            {
                lock (_locker)
                {
                    _LogText = value;
                }
                this.OnPropertyChanged(new PropertyChangedEventArgs("LogText"));
            }
        }

        /// <summary>
        /// A null LogText is treated as empty by string concatenation, so the first append yields
        /// just t. Each append raises one LogText notification.
        /// </summary>
        public void appendLogText(string t)
        {
            lock (_locker)
            {
                // Appending under the lock keeps concurrent appends from losing text.
                _LogText += t;
            }
            this.OnPropertyChanged(new PropertyChangedEventArgs("LogText"));
        }

        public string LabelText
        {
            get
            {
                return _LabelText;
            }
            set
            {
                lock (_locker)
                {
                    _LabelText = value;
                }
                this.OnPropertyChanged(new PropertyChangedEventArgs("LabelText"));
            }
        }
    }
    
    /// <summary>
    /// The class constraint lets the casts to T accept a null parameter.
    /// </summary>
    public class DelegateCommand<T> : ICommand where T : class
    {

        private readonly Predicate<T> _canExecute;
        private readonly Action<T> _execute;

        public DelegateCommand(Action<T> execute)
            : this(execute, null)
        { }

        public DelegateCommand(Action<T> execute, Predicate<T> canExecute)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        #region ICommand Members

        public bool CanExecute(object parameter)
        {
            // Without a predicate, the command can always execute.
            if (_canExecute == null) return true;
            // A parameter that is not a T throws InvalidCastException. Null passes through.
            return _canExecute((T)parameter);
        }

        public event EventHandler CanExecuteChanged;
        /// <summary>
        /// Dispatcher.Invoke runs the block synchronously on the UI thread, so worker threads can
        /// call this, but they wait until handlers finish. It needs Application.Current to be set.
        /// </summary>
        public void RaiseCanExecuteChanged()
        {
            // IMPORTANT
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (CanExecuteChanged != null)
                {
                    CanExecuteChanged(this, EventArgs.Empty);
                }

                // Makes WPF re-query CanExecute on all commands.
                CommandManager.InvalidateRequerySuggested();
            });
        }

        /// <summary>
        /// This runs the action without checking CanExecute first, and uses the same cast as
        /// CanExecute.
        /// </summary>
        public void Execute(object parameter)
        {
            _execute((T)parameter);
        }

        #endregion
    }
}
