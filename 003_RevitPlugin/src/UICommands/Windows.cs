/*
 * Ribbon command that forwards the create-window request through MainApplication to every
 * registered sub-application, and always returns Succeeded to Revit.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DordaTra
{

    [Transaction(TransactionMode.Manual)]
    public class CreateWindow : IExternalCommand
    {
        public Result Execute(ExternalCommandData revit, ref string message, ElementSet elements)
        {
            MainApplication.Instance.OnUICommand(EUICommand.CreateWindow, revit, ref message, elements);

            

            return Result.Succeeded;
        }
    }
}
