/*
 * Forwards the options toolbar click to MainApplication.Instance.OnUICommand with the Revit
 * context, and reports success whatever the handler does.
 */
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.Attributes;

namespace DordaTra
{
    [Transaction(TransactionMode.Manual)]
    public class ToolbarOptions : IExternalCommand
    {
        public Result Execute(ExternalCommandData revit, ref string message, ElementSet elements)
        {
            MainApplication.Instance.OnUICommand(EUICommand.ToolbarOptionsClick, revit, ref message, elements);
            return Result.Succeeded;
        }
    }
}
