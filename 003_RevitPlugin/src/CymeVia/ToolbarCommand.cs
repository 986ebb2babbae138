/*
 * Provides the command classes that the ribbon buttons name. When a button is clicked, Revit
 * creates the class and calls Execute, which forwards the matching EUICommand and the command data
 * to MainApplication.Instance.OnUICommand. Each class reports success and differs from the others
 * only in the EUICommand it sends.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DordaTra
{
    /// <summary>
    /// Manual transaction mode leaves any model change to the handlers, which must open their own
    /// transactions.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class ToolbarWizard : IExternalCommand
    {
        public Result Execute(ExternalCommandData revit, ref string message, ElementSet elements)
        {
            MainApplication.Instance.OnUICommand(EUICommand.ToolbarWizardClick, revit, ref message, elements);
            // Succeeded is returned whatever the handler did; message is passed by ref so a
            // handler can still fill it in.
            return Result.Succeeded;
        }
    }

    [Transaction(TransactionMode.Manual)]
    public class ToolbarViewer : IExternalCommand
    {
        public Result Execute(ExternalCommandData revit, ref string message, ElementSet elements)
        {
            MainApplication.Instance.OnUICommand(EUICommand.ToolbarViewerClick, revit, ref message, elements);
            return Result.Succeeded;
        }
    }

    [Transaction(TransactionMode.Manual)]
    public class ToolbarLevel : IExternalCommand
    {
        public Result Execute(ExternalCommandData revit, ref string message, ElementSet elements)
        {
            MainApplication.Instance.OnUICommand(EUICommand.ToolbarLevelClick, revit, ref message, elements);
            return Result.Succeeded;
        }
    }

    [Transaction(TransactionMode.Manual)]
    public class ToolbarWalls : IExternalCommand
    {
        public Result Execute(ExternalCommandData revit, ref string message, ElementSet elements)
        {
            MainApplication.Instance.OnUICommand(EUICommand.ToolbarWallsClick, revit, ref message, elements);
            return Result.Succeeded;
        }
    }
}
