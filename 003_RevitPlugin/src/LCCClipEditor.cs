/*
 * Revit external command that passes its command data, message and element set to the main
 * application instance under the clip editor command, then returns success once that call returns.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;

namespace DordaTra
{
    [Transaction(TransactionMode.Manual)]
    public class LCCClipEditor : IExternalCommand
    {
        public Result Execute(ExternalCommandData revit, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            MainApplication.Instance.OnUICommand(EUICommand.ClipEditor, revit, ref message, elements);
            return Result.Succeeded;
        }
    }
}
