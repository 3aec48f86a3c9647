// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.Runtime): command attributes, the extension
// application interface and run-time classes. AutoCAD can't run here.
using System;
using System.Collections.Concurrent;

namespace Autodesk.AutoCAD.Runtime
{
    [Flags]
    public enum CommandFlags
    {
        Modal = 0,
        Redraw = 0x4,
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName)
            : this(globalName, CommandFlags.Modal)
        {
        }

        public CommandMethodAttribute(string globalName, CommandFlags flags)
        {
            GlobalName = globalName;
            Flags = flags;
        }

        public string GlobalName { get; }
        public CommandFlags Flags { get; }
    }

    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    /// <summary>The run-time class of one of the stand-in's own classes.</summary>
    public sealed class RXClass
    {
        internal RXClass(Type type)
        {
            Type = type;
        }

        internal Type Type { get; }

        public bool IsDerivedFrom(RXClass other) => other.Type.IsAssignableFrom(Type);
    }

    public class RXObject
    {
        private static readonly ConcurrentDictionary<Type, RXClass> Classes = new ConcurrentDictionary<Type, RXClass>();

        public static RXClass GetClass(Type type) => Classes.GetOrAdd(type, t => new RXClass(t));
    }
}
