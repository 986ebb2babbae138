/*
 * Forwards the point-clouds toolbar click to MainApplication.Instance.OnUICommand with the Revit
 * context, and reports success whatever the handler does.
 */
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.Attributes;

namespace DordaTra
{
    [Transaction(TransactionMode.Manual)]
    public class ToolbarPointClouds : IExternalCommand
    {
        public Result Execute(ExternalCommandData revit, ref string message, ElementSet elements)
        {
            MainApplication.Instance.OnUICommand(EUICommand.ToolbarPointCloudsClick, revit, ref message, elements);
            return Result.Succeeded;
        }
    }
}
