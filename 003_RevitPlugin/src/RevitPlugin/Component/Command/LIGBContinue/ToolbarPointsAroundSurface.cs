/*
 * Forwards the points-around-surface toolbar click to MainApplication.Instance.OnUICommand with
 * the Revit context, and reports success whatever the handler does.
 */
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.Attributes;

namespace DordaTra
{
    [Transaction(TransactionMode.Manual)]
    public class ToolbarPointsAroundSurface : IExternalCommand
    {
        public Result Execute(ExternalCommandData revit, ref string message, ElementSet elements)
        {
            MainApplication.Instance.OnUICommand(EUICommand.ToolbarPointsAroundSurfaceClick, revit, ref message, elements);
            return Result.Succeeded;
        }
    }
}
