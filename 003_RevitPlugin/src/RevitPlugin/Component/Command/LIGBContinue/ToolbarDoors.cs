/*
 * Forwards the doors toolbar click to MainApplication.Instance.OnUICommand with the Revit context,
 * and reports success whatever the handler does.
 */
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.Attributes;

namespace DordaTra
{
    [Transaction(TransactionMode.Manual)]
    public class ToolbarDoors : IExternalCommand
    {
        public Result Execute(ExternalCommandData revit, ref string message, ElementSet elements)
        {
            MainApplication.Instance.OnUICommand(EUICommand.ToolbarDoorsClick, revit, ref message, elements);
            return Result.Succeeded;
        }
    }
}
