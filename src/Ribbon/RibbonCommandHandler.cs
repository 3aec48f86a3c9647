using System;
using System.Windows.Input;
using Autodesk.AutoCAD.ApplicationServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AlreNex.FlowArrows.Ribbon
{
    /// <summary>
    /// Executes a registered AutoCAD command by sending it through the active document, so it
    /// behaves exactly like typing the command name.
    /// </summary>
    public sealed class RibbonCommandHandler : ICommand
    {
        private readonly string _command;

        /// <summary>
        /// A null command is stored as empty, which makes Execute do nothing.
        /// </summary>
        public RibbonCommandHandler(string command)
        {
            _command = command ?? string.Empty;
        }

        /// <summary>
        /// CanExecute never changes, so handlers are neither stored nor raised.
        /// </summary>
        public event EventHandler? CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object? parameter) => true;

        public void Execute(object? parameter)
        {
            if (string.IsNullOrWhiteSpace(_command)) return;

            Document? doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            // The trailing space ends the command like pressing Enter; it runs when AutoCAD is
            // next idle, not before this call returns.
            doc.SendStringToExecute(_command + " ", true, false, true);
        }
    }
}
