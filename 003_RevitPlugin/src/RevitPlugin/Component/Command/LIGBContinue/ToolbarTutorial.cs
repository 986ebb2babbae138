/*
 * Opens a PDF user manual through the shell. The Chinese manual is used when Revit's UI language
 * is Simplified or Traditional Chinese, and the English one otherwise. The command runs read-only
 * because it changes no model data.
 */
using System.Diagnostics;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.ApplicationServices;

namespace DordaTra
{
    [Transaction(TransactionMode.ReadOnly)]
    public class ToolbarTutorial : IExternalCommand
    {
        public Result Execute(ExternalCommandData revit, ref string message, ElementSet elements)
        {
            string cnUrl    = "https://help-cn.example/manual/user-manual-zh-v1.0.pdf";
            string otherUrl = "https://help.example/manual/user-manual-en-v1.0.pdf";

            var currentLanguage = MainApplication.Application.ControlledApplication.Language;

            if(currentLanguage == LanguageType.Chinese_Simplified || currentLanguage == LanguageType.Chinese_Traditional)
            {
                // UseShellExecute lets the address open in its registered handler instead of being
                // started as an executable.
                Process.Start(new ProcessStartInfo { FileName = cnUrl, UseShellExecute = true });

            }else
            {
                Process.Start(new ProcessStartInfo { FileName = otherUrl, UseShellExecute = true });
            }
            return Result.Succeeded;
        }
    }
}
