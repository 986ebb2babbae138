// Stand-in for Autodesk Revit API (Autodesk.Revit.ApplicationServices, .Attributes, .Exceptions): the application, its document events (raised by the stand-in-only Raise methods as Revit would), command attributes, exceptions.
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices
{
    public enum LanguageType
    {
        English_USA,
        Chinese_Simplified,
        Chinese_Traditional,
    }

    public class Application
    {
        public double ShortCurveTolerance => Line.ShortCurveTolerance;
    }

    public class ControlledApplication
    {
        // the one Revit session of the process: its documents' transactions raise DocumentChanged on it when they commit
        public ControlledApplication()
        {
            Session = this;
        }

        internal static ControlledApplication Session { get; private set; }

        public LanguageType Language { get; set; } = LanguageType.English_USA;

        public event EventHandler<ApplicationInitializedEventArgs> ApplicationInitialized;
        public event EventHandler<DocumentCreatedEventArgs> DocumentCreated;
        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened;
        public event EventHandler<DocumentChangedEventArgs> DocumentChanged;
        public event EventHandler<FailuresProcessingEventArgs> FailuresProcessing;

        // Stand-in only: Revit raises these itself.
        public void RaiseApplicationInitialized()
        {
            ApplicationInitialized?.Invoke(this, new ApplicationInitializedEventArgs());
        }

        public void RaiseDocumentCreated(Document document)
        {
            DocumentCreated?.Invoke(this, new DocumentCreatedEventArgs(document));
        }

        public void RaiseDocumentOpened(Document document)
        {
            DocumentOpened?.Invoke(this, new DocumentOpenedEventArgs(document));
        }

        public void RaiseDocumentChanged(DocumentChangedEventArgs args)
        {
            DocumentChanged?.Invoke(this, args);
        }

        public void RaiseFailuresProcessing(FailuresProcessingEventArgs args)
        {
            FailuresProcessing?.Invoke(this, args);
        }
    }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode
    {
        Manual,
        ReadOnly,
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode)
        {
            Mode = mode;
        }

        public TransactionMode Mode { get; }
    }
}

namespace Autodesk.Revit.Exceptions
{
    // the user ended a pick without picking
    public class OperationCanceledException : System.OperationCanceledException
    {
        public OperationCanceledException(string message) : base(message)
        {
        }
    }
}
