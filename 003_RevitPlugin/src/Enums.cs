/*
 * Declares shared enums, a dockable-page callback interface and a TextBox delegate. The values of
 * ECustomOpeningType are stored as integers, so their numbers matter.
 */
using Autodesk.Revit.DB;
using System;

namespace DordaTra;

public enum ELCCEvent
{
    Invalid = 0,
    LCCPointCloudUnLoaded,
    StageChange,
}

/// <summary>
/// FlexibleOpening stores these as int values and returns Error (0) when nothing was stored, so
/// existing numbers must stay the same.
/// </summary>
public enum ECustomOpeningType
{
    Error = 0,
    Window = 1,
    Door = 2
}

/// <summary>
/// Numbering starts at 0 with Error_TypeMissing, so default(EBuildElementCreationStatus) is an
/// error, not OK.
/// </summary>
public enum EBuildElementCreationStatus
{
    Error_TypeMissing = 0,
    Error_HeightParameterError,
    Error_WidthParameterError,
    Error_HostWallMissing,
    Error_NeedPosition,
    OK
}

public interface ICustomDockablePage
{
    public void OnPaneVisibilityChanged(object sender, Autodesk.Revit.UI.Events.DockableFrameVisibilityChangedEventArgs e);
}

public delegate void TextBoxHandler(System.Windows.Controls.TextBox textBox);

public enum EUICommand
{
    OpenLogConsole = 0,
    ViewSyncToggle,
    CreateWindow,
    ClipEditor,
    ToolbarWizardClick,
    ToolbarViewerClick,
    ToolbarLevelClick,
    ToolbarWallsClick,
    ToolbarDoorsClick,
    ToolbarWindowsClick,
    ToolbarRectangleSelectionClick,
    ToolbarElementSelectionClick,
    ToolbarPointsAroundSurfaceClick,
    ToolbarPointCloudsClick,
    ToolbarOptionsClick,
    ToolbarHelpClick,
    ToolbarTutorialClick,
    ToolbarPointsOverlayRefresh,
    ToolbarTestClick,
    DebugStatusButtonClick,
}
