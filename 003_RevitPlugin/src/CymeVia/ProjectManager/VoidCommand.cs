/*
 * Adapts a parameterless VoidHandler to WPF's ICommand. It can always execute, ignores the command
 * parameter, does nothing for a null handler, and never raises CanExecuteChanged.
 */
using System;
using System.Windows.Input;

namespace DordaTra
{
    public class VoidCommand : ICommand
    {
        VoidHandler m_onExecute;
        public event EventHandler CanExecuteChanged;

        public VoidCommand(VoidHandler handler) 
        {
            m_onExecute = handler;
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            m_onExecute?.Invoke();
        }
    }
}
