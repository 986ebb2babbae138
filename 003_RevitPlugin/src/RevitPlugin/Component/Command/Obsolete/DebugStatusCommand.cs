/*
 * Forwards the debug status button click to MainApplication.Instance.OnUICommand with the Revit
 * context, and reports success whatever the handler does.
 */
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.Attributes;

namespace DordaTra
{
    /// <summary>
    /// 调试指令
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class DebugStatusCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData revit, ref string message, ElementSet elements)
        {
            MainApplication.Instance.OnUICommand(EUICommand.DebugStatusButtonClick, revit, ref message, elements);
            return Result.Succeeded;
        }
    }
}
