/*
 * Ribbon command that forwards the open-log-console request through MainApplication to every
 * registered sub-application, and always reports success to Revit.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DordaTra
{
    
    [Transaction(TransactionMode.Manual)]
    public class OpenLogConsole : IExternalCommand
    {
        public Result Execute(ExternalCommandData revit, ref string message, ElementSet elements)
        {

            MainApplication.Instance.OnUICommand(EUICommand.OpenLogConsole, revit, ref message, elements);
        

            return Result.Succeeded;
        }
    }

}
