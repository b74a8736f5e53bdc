using System;
using System.Windows;
using System.Windows.Input;
using EvteTo.ViewClient.Views;

namespace EvteTo.ViewClient.Commands
{
    class ExecutePromptForRestartCommand : ICommand
    {
        #region ICommand implementation

        public event EventHandler CanExecuteChanged;

        public Boolean CanExecute(Object parameter)
        {
            return true;
        }

        /// <summary>
        /// The parameter is the window whose Restart button was pressed; the prompt opens over it.
        /// </summary>
        public void Execute(Object parameter)
        {
            RebootPromptWindow prompt = new RebootPromptWindow();
            prompt.Owner = parameter as Window;
            prompt.ShowDialog();
        }
        #endregion
    }
}
