// Stand-in for Prism's DelegateCommand and DelegateCommand<T> (Prism is not served here).
using System;
using System.Windows.Input;

namespace Prism.Commands
{
    public abstract class DelegateCommandBase : ICommand
    {
        readonly Action<object> execute;
        readonly Func<object, bool> canExecute;

        protected DelegateCommandBase(Action<object> execute, Func<object, bool> canExecute)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter) => canExecute(parameter);

        public void Execute(object parameter) => execute(parameter);

        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }

    public class DelegateCommand : DelegateCommandBase
    {
        public DelegateCommand(Action executeMethod) : this(executeMethod, () => true)
        {
        }

        /// <summary>
        /// A null delegate is not checked here and fails only when the command is used, whereas
        /// Prism throws ArgumentNullException when the command is built.
        /// </summary>
        public DelegateCommand(Action executeMethod, Func<bool> canExecuteMethod)
            : base(o => executeMethod(), o => canExecuteMethod())
        {
        }
    }

    public class DelegateCommand<T> : DelegateCommandBase
    {
        // The bound control's parameter (a gesture's event args) is handed on as T.
        public DelegateCommand(Action<T> executeMethod) : base(o => executeMethod((T)o), o => true)
        {
        }
    }
}
