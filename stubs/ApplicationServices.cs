// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.ApplicationServices): the application, its
// documents and the Idle event. AutoCAD can't run here; a host program opens the drawing, makes it
// the active document, raises Idle and runs the strings that SendStringToExecute queued.
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public sealed class Document
    {
        public Document(Database database, TextReader input, TextWriter output)
        {
            Database = database;
            Editor = new Editor(input, output);
        }

        public Database Database { get; }
        public Editor Editor { get; }

        /// <summary>What SendStringToExecute queued, for the host to run when it is next idle.</summary>
        public Queue<string> QueuedStrings { get; } = new Queue<string>();

        public DocumentLock LockDocument() => new DocumentLock();

        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
            => QueuedStrings.Enqueue(command);
    }

    public sealed class DocumentLock : IDisposable
    {
        public void Dispose()
        {
        }
    }

    public sealed class DocumentCollection
    {
        public Document? MdiActiveDocument { get; set; }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        /// <summary>AutoCAD's defaults for the system variables that the plug-in reads.</summary>
        private static readonly Dictionary<string, object> SystemVariables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            ["FILEDIA"] = (short)1,
        };

        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        public static event EventHandler? Idle;

        /// <summary>For the host: AutoCAD raises Idle when it has nothing else to do.</summary>
        public static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);

        public static object GetSystemVariable(string name)
            => SystemVariables.TryGetValue(name, out object? value) ? value : throw new ArgumentException("Unknown system variable: " + name);

        public static bool? ShowModalWindow(Window window) => window.ShowDialog();
    }
}
