/*
 * Wraps a parameterless delegate as a command: Execute runs the delegate and ignores its
 * parameter, while CanExecute always returns true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using OBNELIN.SPICE3;
using OBNELIN.SPICE3.ClientLib;
using OBNELIN.SPICE3.Utils;

namespace SPICE3Config
{
    internal class ActionCommand : ICommand
    {
        readonly Action _action;

        public ActionCommand(Action action)
        {
            _action = action;
        }

        public void Execute(object parameter)
        {
            _action();
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        /// <summary>
        /// The accessors drop every handler, so the command never reports a change in whether it
        /// can run.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }
    }
}
