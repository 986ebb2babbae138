/*
 * Defines ToolbarWindows, which forwards the windows toolbar click to
 * MainApplication.Instance.OnUICommand and reports success whatever the handler does.
 */
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.Attributes;

namespace DordaTra
{
    [Transaction(TransactionMode.Manual)]
    public class ToolbarWindows : IExternalCommand
    {
        public Result Execute(ExternalCommandData revit, ref string message, ElementSet elements)
        {
            MainApplication.Instance.OnUICommand(EUICommand.ToolbarWindowsClick, revit, ref message, elements);
            return Result.Succeeded;
        }
    }
}
