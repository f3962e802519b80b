/*
 * Wraps an asynchronous delegate as a WPF command that disables itself while its task runs.
 * Execute stores the returned task and raises CanExecuteChanged before and after awaiting it.
 * Because CanExecute checks whether that stored task has completed, the command reads false during
 * the run and true again afterwards. The optional predicate is checked first, and subscribers can
 * also be hooked to CommandManager.RequerySuggested.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace DravoVo.Utils
{
    public class AsyncRelayCommand : ICommand, ICanExecuteCommand
    {
        readonly Func<object, Task>     _execute = null;
        readonly Func<object, bool>     _canExecute = null;
        /// <summary>
        /// Holds the most recently started task; CanExecute treats null, the state before the first
        /// Execute, as idle.
        /// </summary>
        private Task _task = null;
        private event EventHandler _internalCanExecuteChanged = null;
        /// <summary>
        /// When true, handlers also join CommandManager.RequerySuggested, so WPF requeries on its
        /// own input events as well as on RaiseCanExecuteChanged.
        /// </summary>
        private bool _useRequerySuggested = false;

        public AsyncRelayCommand(Func<object, Task> execute) : this(execute, null, false) { }
        public AsyncRelayCommand(Func<object, Task> execute, Func<object, bool> canExecute) : this(execute, canExecute, false) { }
        public AsyncRelayCommand(Func<object, Task> execute, Func<object, bool> canExecute, bool useRequerySuggested)
        {
            if (execute == null)
                throw new ArgumentNullException("execute");
            this._execute = execute;
            this._canExecute = canExecute;
            this._useRequerySuggested = useRequerySuggested;
        }

        public virtual bool CanExecute(object parameter)
        {
            bool bRetVal = false;

            bRetVal = _canExecute != null ? this._canExecute(parameter) : true;

            if (bRetVal)
            {
                // Even when the predicate passes, the result is false while an earlier task is
                // still running, which blocks overlapping runs.
                bRetVal = this._task == null || this._task.IsCompleted;
            }

            return bRetVal;
        }

        public event EventHandler CanExecuteChanged
        {
            add
            {
                _internalCanExecuteChanged += value;
                if (_useRequerySuggested)
                {
                    CommandManager.RequerySuggested += value;
                }
            }
            remove
            {
                _internalCanExecuteChanged -= value;
                if (_useRequerySuggested)
                {
                    CommandManager.RequerySuggested -= value;
                }
            }
        }
        public void RaiseCanExecuteChanged()
        {
            EventHandler handler = _internalCanExecuteChanged;
            handler?.Invoke(this, EventArgs.Empty);
        }

        public virtual async void Execute(object parameter)
        {
                this._task = this._execute(parameter);
                // Raised only after _task is assigned, so bound controls query CanExecute while
                // the new task is still pending and disable.
                this.RaiseCanExecuteChanged();
                try
                {
                    await _task;
                }
                catch (Exception)
                {
                    // A faulted task ends here so it cannot escape this async void method.
                }
                // Runs after the task ends so bound controls re-enable, whether it succeeded or faulted.
                this.RaiseCanExecuteChanged();
        }
    }
}
