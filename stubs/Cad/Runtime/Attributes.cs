// Stands in for the host CAD's .NET API (Autodesk.AutoCAD.Runtime): the attributes that mark commands and LISP functions.
using System;

namespace Autodesk.AutoCAD.Runtime
{
    [Flags]
    public enum CommandFlags
    {
        Modal = 0,
        UsePickSet = 1,
        Session = 2,
        NoHistory = 4,
        NoInternalLock = 8,
        NoBlockEditor = 16,
    }

    // The host finds commands by scanning public types for this attribute.
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName)
            : this(null, globalName, null, CommandFlags.Modal) { }

        public CommandMethodAttribute(string globalName, CommandFlags flags)
            : this(null, globalName, null, flags) { }

        public CommandMethodAttribute(string groupName, string globalName, CommandFlags flags)
            : this(groupName, globalName, null, flags) { }

        public CommandMethodAttribute(string groupName, string globalName, string localizedNameId, CommandFlags flags)
        {
            GroupName = groupName;
            GlobalName = globalName;
            LocalizedNameId = localizedNameId;
            Flags = flags;
        }

        public string GroupName { get; }
        public string GlobalName { get; }
        public string LocalizedNameId { get; }
        public CommandFlags Flags { get; }
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class LispFunctionAttribute : Attribute
    {
        public LispFunctionAttribute(string globalName)
        {
            GlobalName = globalName;
        }

        public string GlobalName { get; }
    }

    // Type codes of the values a LISP function hands back in its ResultBuffer.
    public enum LispDataType
    {
        Text = 5005,
        T_atom = 5021,
    }

    // The plug-in's entry point: the host calls Initialize once the DLL is loaded, Terminate on exit.
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }
}
