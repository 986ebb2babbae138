/*
 * Builds the plugin's ribbon at startup: panels for the LCC model wizard and viewer, modeling
 * tools, point-cloud overlay and support. Each button is bound by name to a command class in this
 * assembly. Buttons that other code needs are exposed as static properties. Every CustomButton
 * registers itself in a shared static list, so a theme change can reload all icons in one pass.
 * CreateToolbar subscribes to ThemeChanged before building, then applies the current theme once
 * the buttons exist.
 */
using System.Collections.Generic;
using System.Net.NetworkInformation;
using PushButton = Autodesk.Revit.UI.PushButton;
using Autodesk.Revit.UI;


namespace DordaTra
{
    /// <summary>
    /// Derives from SubApplication but overrides none of its callbacks; all of its work is done at
    /// construction.
    /// </summary>
    public class Toolbar : SubApplication
    {
        private SplitButton m_pointsCloudSplitButton;
        /// <summary>
        /// Static so other sub-applications can reach these buttons; for example, ProjectManager
        /// disables WizardButton while its pane is shown.
        /// </summary>
        public static CustomButton ViewerButton { get; private set; }
        public static CustomButton LevelButton { get; private set; }
        public static CustomButton WallButton { get; private set; }
        public static CustomButton DoorButton { get; private set; }
        public static CustomButton WindowButton { get; private set; }
        public static CustomButton WizardButton { get; private set; }

        public Toolbar(UIControlledApplication application)
        {
            CreateToolbar(application);
        }

        private CustomButton CreateCustomButton(RibbonPanel panel, string name, string text, string className, string imgName)
        {
            return new CustomButton(panel, name, text, className, imgName);
        }

        private CustomButton CreateCustomButton(SplitButton splitButton,  string name, string text, string className, string imgName)
        {
            return new CustomButton(splitButton, name, text, className, imgName);
        }

        /// <summary>
        /// The className argument names the IExternalCommand that Revit runs on click, such as
        /// DordaTra.ToolbarWizard, which forwards ToolbarWizardClick to the main application; the
        /// last argument is the icon's base name.
        /// </summary>
        private void CreateLCCModelPanel(UIControlledApplication application)
        {
            var Panel = application.CreateRibbonPanel(Resources.Strings.LCC_Model);
            WizardButton = new Toolbar.CustomButton(Panel, "cmdWizard", Resources.Strings.LCC_Model_Wizard, "DordaTra.ToolbarWizard", "Wizard");
            ViewerButton = new Toolbar.CustomButton(Panel, "cmdViewer", Resources.Strings.LCC_Model_Viewer, "DordaTra.ToolbarViewer", "Viewer");
        }

        private void CreateModelingToolsPanel(UIControlledApplication application)
        {
            var Panel = application.CreateRibbonPanel(Resources.Strings.Modeling_Tools);
            LevelButton = CreateCustomButton(Panel, "cmdLevel", Resources.Strings.Modeling_Tools_Level, "DordaTra.ToolbarLevel", "Level");
            WallButton = CreateCustomButton(Panel, "cmdWalls", Resources.Strings.Modeling_Tools_Walls, "DordaTra.ToolbarWalls", "Walls");


            // The door and window buttons share one split button, whose title is a literal rather
            // than a resource string.
            SplitButtonData splitButtonData1 = new SplitButtonData("splitButtonsForWall", "Attachment of Walls");
            SplitButton splitButton1 = Panel.AddItem(splitButtonData1) as SplitButton;
            DoorButton = CreateCustomButton(splitButton1, "cmdDoors", Resources.Strings.Modeling_Tools_Doors, "DordaTra.ToolbarDoors", "Doors");
            WindowButton = CreateCustomButton(splitButton1, "cmdWindows", Resources.Strings.Modeling_Tools_Windows, "DordaTra.ToolbarWindows", "Windows");
        }

        private void CreateLCCOverLayerPanel(UIControlledApplication application)
        {
            var Panel = application.CreateRibbonPanel(Resources.Strings.LCC_Overlay);

            // The first button added becomes the split button's face. Because
            // IsSynchronizedWithCurrentItem is set to false below, the face stays on that button
            // instead of switching to the one last used.
            SplitButtonData splitButtonData1 = new SplitButtonData("splitButtonsForPointClouds", Resources.Strings.LCC_Overlay_Pointclouds);
            m_pointsCloudSplitButton = Panel.AddItem(splitButtonData1) as SplitButton;
            m_pointsCloudSplitButton.ItemText = Resources.Strings.LCC_Overlay_Pointclouds;

            // reset pointcloud item color and overlay
            var resetSelect = new CustomButton(m_pointsCloudSplitButton, "cmdResetSelection", Resources.Strings.LCC_Overlay_Pointclouds, "DordaTra.ToolbarPointClouds", "PointClouds");
            // Separates the reset entry from the three selection modes below it.
            m_pointsCloudSplitButton.AddSeparator();
            var rectSelect = new CustomButton(m_pointsCloudSplitButton, "cmdSelectByRectangle", Resources.Strings.LCC_Overlay_Pointclouds_RT, "DordaTra.ToolbarRectangleSelection", "SelectByRectangle");
            var surfaceSelect = new CustomButton(m_pointsCloudSplitButton, "cmdSelectBySurface", Resources.Strings.LCC_Overlay_Pointclouds_SF, "DordaTra.ToolbarPointsAroundSurface", "PointsAroundSurface");
            var elementSelect = new CustomButton(m_pointsCloudSplitButton, "cmdSelectByElement", Resources.Strings.LCC_Overlay_Pointclouds_CP, "DordaTra.ToolbarElementSelection", "SelectByElement");

            m_pointsCloudSplitButton.IsSynchronizedWithCurrentItem = false;

            // Sits on the panel beside the split button rather than inside it, and is labelled
            // with the Clear resource string.
            var pcInfo = new CustomButton(Panel, "cmdPointsOverlayRefresh", Resources.Strings.Clear, "DordaTra.ToolbarPointsOverlayRefresh", "Refresh");
        }

        private void CreateOptionsPanel(UIControlledApplication application)
        {
            var Panel = application.CreateRibbonPanel(Resources.Strings.Options);
            var optButton = new CustomButton(Panel, "cmdOptions", Resources.Strings.Options, "DordaTra.ToolbarOptions", "Options");
            optButton.Enabled = false;
        }

        private void CreateSupportPanel(UIControlledApplication application)
        {
            var Panel = application.CreateRibbonPanel(Resources.Strings.Support);
            var tutorialButton = new CustomButton(Panel, "cmdTutorial", Resources.Strings.Tutorial, "DordaTra.ToolbarTutorial", "Tutorial32");
        }

        void CreateToolbar(UIControlledApplication application)
        {
            #region create button in panel
            // Subscribed before any panel exists; the handler reloads the icons of every
            // registered button and of the point-cloud split button.
            application.ThemeChanged += (a, e) =>
            {
                UpdateTheme();
                Logger.Debug($"Theme Changed: {UIThemeManager.CurrentCanvasTheme}");
            };

            // create panels
            CreateLCCModelPanel(application);
            CreateModelingToolsPanel(application);
            CreateLCCOverLayerPanel(application);
            CreateSupportPanel(application);
            #endregion

            // Applies icons for the theme in use at startup, since ThemeChanged fires only on
            // later changes.
            UpdateTheme();
            Logger.Debug("toolbar created!");
        }

        /// <summary>
        /// The split button is not a CustomButton, so its face icon is set separately. While it is
        /// still null, only the registered buttons are updated.
        /// </summary>
        void UpdateTheme()
        {
            CustomButton.UpdateThemeIcon();
            var sb = m_pointsCloudSplitButton;
            if(sb == null)
            {
                return;
            }
            Util.UpdateThemeIcon(sb, "PointClouds");
        }

        /// <summary>
        /// Wraps a ribbon PushButton together with the icon base name used to pick its themed
        /// image.
        /// </summary>
        public class CustomButton
        {
            PushButton m_pushButton;
            string m_imageName;
            /// <summary>
            /// Every constructor adds to this list and nothing here removes from it, so each
            /// wrapper stays registered for the session.
            /// </summary>
            static List<CustomButton> m_allButtons = new List<CustomButton>();

            /// <summary>
            /// Wraps a button the caller has already created.
            /// </summary>
            public CustomButton(PushButton button, string imageName)
            {
                m_pushButton = button;
                m_imageName = imageName;

                m_allButtons.Add(this);
            }

            public CustomButton(RibbonPanel panel, string name, string text, string className, string imageName)
            {
                // When the button is clicked, Revit loads className from the assembly at
                // AssemblePath.
                PushButtonData buttonData = new PushButtonData(name, text, ProjectManager.AssemblePath, className);
                // AddItem returns a RibbonItem; if the item is not a PushButton the cast gives
                // null, and UpdateThemeIcon skips such wrappers.
                m_pushButton = panel.AddItem(buttonData) as PushButton;
                m_imageName = imageName;
                m_allButtons.Add(this);
            }

            public CustomButton(SplitButton splitButton, string name, string text, string className, string imageName)
            {
                PushButtonData buttonData = new PushButtonData(name, text, ProjectManager.AssemblePath, className);
                m_pushButton = splitButton.AddPushButton(buttonData);
                m_imageName = imageName;
                m_allButtons.Add(this);
            }

            /// <summary>
            /// Passes straight through to the wrapped Revit button.
            /// </summary>
            public bool Enabled
            {
                get => m_pushButton.Enabled;
                set => m_pushButton.Enabled = value;
            }

            public static void UpdateThemeIcon()
            {
                // Null entries and wrappers without a button are skipped, so one bad entry doesn't
                // stop the rest from updating.
                foreach(var btn in m_allButtons)
                {
                    if(btn == null)
                    {
                        continue;
                    }
                    var pb = btn.m_pushButton;
                    if(pb == null)
                    {
                        continue;
                    }

                    Util.UpdateThemeIcon(pb, btn.m_imageName);
                }
            }
        }
    }
}
