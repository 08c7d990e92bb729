using System;
using System.Windows.Input;

namespace Com.JalreNix.UI.ISEAddOn.ViewModel
{
    /// <summary>
    /// ICommand over two delegates. The view asks CanExecute again only when
    /// RaiseCanExecuteChanged is called, which must happen on the UI thread.
    /// </summary>
    public class DelegateCommand<T> : ICommand
    {
        private readonly Action<T> _execute;
        private readonly Func<T, bool> _canExecute;

        /// <summary>
        /// Without canExecute the command is always enabled.
        /// </summary>
        public DelegateCommand(Action<T> execute, Func<T, bool> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(T parameter) { return _canExecute == null || _canExecute(parameter); }

        public void Execute(T parameter) { _execute(parameter); }

        public void RaiseCanExecuteChanged() { CanExecuteChanged?.Invoke(this, EventArgs.Empty); }

        // A parameter of another type (or none) is passed on as default(T).
        bool ICommand.CanExecute(object parameter) { return CanExecute(parameter is T t ? t : default(T)); }

        void ICommand.Execute(object parameter) { Execute(parameter is T t ? t : default(T)); }
    }
}
