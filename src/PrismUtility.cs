/*
 * A static service locator keyed by the type argument, and an ICommand that always runs its
 * delegate and never reports being disabled.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;

namespace CalroVex.PrismUtility
{
    public interface IService
    {
    }

    public static class ServiceLocator
    {
        public static void Register<T>(T service)
        {
            // Keyed by T, not by the runtime type, so a later Register with the same T replaces
            // the earlier service.
            Services[typeof(T)] = service;
        }

        public static T Resolve<T>()
        {
            // Throws KeyNotFoundException if nothing was registered under T.
            return (T)Services[typeof(T)];
        }

        private static readonly Dictionary<Type, object> Services = new Dictionary<Type, object>();
    }

    public class DelegateCommand : ICommand
    {
        public DelegateCommand(Action<object> execute)
        {
            _execute = execute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }

        private readonly Action<object> _execute;
    }
}
