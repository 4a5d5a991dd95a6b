/*
 * Wraps delegates as WPF commands. AsyncInjectedCommand hands a task-returning delegate and an
 * exception predicate to the two overridable members of AsyncCommand. InjectedCommand runs an
 * Action synchronously and keeps its own enabled flag.
 */
using System;
using System.Windows.Input;
using System.Threading.Tasks;
using System.Windows;

namespace ST.Commands
{
    public class AsyncInjectedCommand : AsyncCommand
    {
        private readonly Func<Task> method;

        private readonly Func<Exception, bool> errorCallback;

        public AsyncInjectedCommand(Func<Task> method, Func<Exception, bool> errorCallback = null)
        {
            // A null delegate fails at construction with ArgumentNullException rather than later,
            // when the command runs.
            this.method = method ?? throw new ArgumentNullException(nameof(method));
            // Without a callback, every exception is answered with false.
            this.errorCallback = errorCallback ?? (e => false);
        }

        protected override bool ErrorCallback(Exception e) => errorCallback(e);

        protected override Task ExecuteInnerMethod() => method();
    }
    public class InjectedCommand : ICommand
    {
        private bool _canExecute = true;

        private Action _method;

        public event EventHandler CanExecuteChanged;

        public InjectedCommand(Action method)
        {
            _method = method;
        }

        public void Execute(object parameter)
        {
            _method();
        }

        public void SetCanExecute(bool val)
        {
            var before = _canExecute;
            _canExecute = val;
            // Raises CanExecuteChanged only on a real change, so repeated calls with the same
            // value stay silent.
            if (before != _canExecute)
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The parameter is ignored; the answer is only the flag set through SetCanExecute.
        /// </summary>
        public bool CanExecute(object parameter)
        {
            return _canExecute;
        }
    }
}
