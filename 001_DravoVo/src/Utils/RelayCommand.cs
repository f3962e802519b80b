/*
 * Wraps an execute delegate and an optional can-execute predicate as an ICommand for WPF bindings.
 * Can-execute change notifications reach subscribers through RaiseCanExecuteChanged, which also
 * runs after every Execute. When the constructor flag is set, they also come through
 * CommandManager.RequerySuggested.
 */
using System;
using System.Windows.Input;

namespace DravoVo.Utils
{
    public class RelayCommand : ICommand, ICanExecuteCommand
    {
        private readonly Action<object> _execute;
        private readonly Predicate<object> _canExecute;

        private event EventHandler _internalCanExecuteChanged;
        private bool _useRequerySuggested;

        public RelayCommand(Action<object> execute) : this(execute, null, false)
        {
        }

        public RelayCommand(Action<object> execute,
                            Predicate<object> canExecute) : this(execute, canExecute, false)
        {
        }

        public RelayCommand(Action<object> execute,
                            Predicate<object> canExecute,
                            bool useRequerySuggested)
        {
            // Only execute is required; a null canExecute means CanExecute always returns true.
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
            _useRequerySuggested = useRequerySuggested;
        }

        public virtual bool CanExecute(object parameter) {
            if (_canExecute != null) {
                return _canExecute(parameter);
            }
            return true;
        }

        public event EventHandler CanExecuteChanged
        {
            // Each handler goes to the private event and, with useRequerySuggested, also to
            // CommandManager.RequerySuggested, so WPF's own requery triggers it too; remove
            // mirrors this exactly.
            add
            {
                _internalCanExecuteChanged += value;
                if (_useRequerySuggested)
                    CommandManager.RequerySuggested += value;
            }
            remove
            {
                _internalCanExecuteChanged -= value;
                if (_useRequerySuggested)
                    CommandManager.RequerySuggested -= value;
            }
        }

        /// <summary>
        /// Reaches only the private event's subscribers, not other RequerySuggested listeners.
        /// </summary>
        public void RaiseCanExecuteChanged() {
            var handler = _internalCanExecuteChanged;
            if (handler == null) {
                return;
            }
            handler(this, EventArgs.Empty);
        }

        public virtual void Execute(object parameter)
        {
            _execute(parameter);

            // Raising after the action lets bound controls re-evaluate CanExecute against any
            // state the action changed.
            RaiseCanExecuteChanged();
        }
    }
}
