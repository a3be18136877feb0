// Stand-in for the CAD host's application, documents, editor and plug-in runtime
// (GrxCAD.ApplicationServices, GrxCAD.EditorInput, GrxCAD.Runtime): only what the plug-in calls,
// plus Open and CommandLine, through which the host stand-in (examples/GcadHost) drives it.
using System;
using System.Collections.Concurrent;
using System.IO;
using GrxCAD.DatabaseServices;
using GrxCAD.EditorInput;

namespace GrxCAD.ApplicationServices
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        public static object AcadApplication { get; } = new GcadVbaLib.GcadApplication();

        public static void ShowAlertDialog(string message) => Console.WriteLine(message);

        public static void UpdateScreen() { }
    }

    public class DocumentCollection
    {
        private int untitled;

        public Document MdiActiveDocument { get; set; }

        /// <summary>Text queued for the host's command line, one command or more a line.</summary>
        public BlockingCollection<string> CommandLine { get; } = new BlockingCollection<string>();

        /// <summary>A new drawing from the template, made the active document.</summary>
        public Document Add(string templateFileName)
        {
            var doc = new Document(Path.GetFullPath("Drawing" + ++untitled + ".dwg"), templateFileName);
            MdiActiveDocument = doc;
            return doc;
        }

        /// <summary>Opens a drawing file (see DrawingFile) as the active document.</summary>
        public Document Open(string fileName)
        {
            var doc = new Document(Path.GetFullPath(fileName), fileName);
            MdiActiveDocument = doc;
            return doc;
        }
    }

    public class Document
    {
        internal Document(string name, string source)
        {
            Name = name;
            Database = new Database(true, false);
            Database.ReadDwgFile(source, FileOpenMode.OpenForReadAndAllShare, false, "");
        }

        public string Name { get; }
        public Database Database { get; }
        public Editor Editor { get; } = new Editor();

        public DocumentLock LockDocument() => new DocumentLock();

        /// <summary>Queues the text for the host's command line; the host runs it later.</summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            Application.DocumentManager.CommandLine.Add(command);
        }
    }

    public class DocumentLock : IDisposable
    {
        public void Dispose() { }
    }
}

namespace GrxCAD.EditorInput
{
    public class Editor
    {
        /// <summary>Writes to standard output, the host's command line.</summary>
        public void WriteMessage(string message, params object[] parameter)
        {
            Console.Write(parameter.Length == 0 ? message : string.Format(message, parameter));
        }
    }
}

namespace GrxCAD.Runtime
{
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName)
        {
            GlobalName = globalName;
        }

        public string GlobalName { get; }
    }
}
