/*
 * Plugin-wide string constants: the viewer executable path, a vendor id, GUID strings for a schema
 * and for the window and door updaters, default material names, and a GUID per dockable page.
 */
namespace DordaTra
{
    /// <summary>
    /// plugin constant definitions
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// Recomputed on each access as the plugin assembly's folder plus Viewer and the executable
        /// name; the file's existence is not checked.
        /// </summary>
        public static string LCCViewerPath => System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(Constants).Assembly.Location), "Viewer", "LCCForRevit.exe");
        public static string VendorId = "DordaTra";
        public static string Schema_LCCPointCloudInfo = "866CB88C-3543-4FE0-8F57-B16D24C3B5F7";
        public static string FlexibleWindowUpdaterId = "B5B692C7-912A-10D6-2642-B128D6B94F07";
        public static string FlexibleDoorUpdaterId = "80CF9109-1E6F-9A00-123B-EAD97A7A5648";

        public static string DefaultFlexibleWindowMaterialName = "LCCDefaultFlexibleWindow"; // must be same as name defined in plugin
        public static string DefaultFlexibleDoorMaterialName = "LCCDefaultFlexibleDoor"; // must be same as name defined in plugin

        /// <summary>
        /// Each value must parse as a GUID when passed to CustomDockablePane.CreateNew, which
        /// builds the pane id from it.
        /// </summary>
        public static class DockablePageId
        {
            public static string Level = "9F631DA9-EC34-0642-025F-BDA384195090";
            public static string Wall = "31A1DCB9-EC2D-C069-DEBE-D0B20AE4F8EB";
            public static string Door = "29796C61-33B2-6B13-D6B7-A6BA9A620D7B";
            public static string Window = "5BAA624F-FAAA-CC5A-5C1F-C17CC7255D8A";
            public static string Clip = "56914C7F-57D1-BC51-8D6C-5D8AFF720946";
            public static string Log = "7C896453-45A6-7B90-05D4-F01FB336A880";
            public static string DebugStatus = "701B4029-27B2-4EF9-BD32-C69CE8F1223D";
            public static string ProjectWizard = "A8587A8D-7A18-4842-BFAA-0D1B70433139";
        }
    }
}
