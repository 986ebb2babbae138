using Autodesk.Revit.DB;
using System;

namespace DordaTra;

public enum ELCCEvent
{
    Invalid = 0,
    LCCPointCloudUnLoaded,
    StageChange,
}

public enum ENetworkRole
{
    Revit,
    Viewer
}
public enum EWallCreationStatus
{
    Error_LevelMissing = 0,
    Error_WallTypeMissing,
    Error_TopLevelInvalid,
    Error_NeedMorePoints,
    OK
}

public enum ECustomOpeningType
{
    Error = 0,
    Window = 1,
    Door = 2
}

public enum EFamilyInstanceType
{
    Door = 0,
    Window = 1
}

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

[Serializable]
public enum ENetworkDataType
{
    Invalid = 0,
    RevitPluginData,
    ViewerData,
    Ping,
    Pong,
}

[Serializable]
public enum ECameraSyncState
{
    Invalid = 0,
    Start,
    Syncing,
    End,
}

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

public enum RemoteDataUpdateReason
{
    None = 0,
    Init,
    SyncCamera,
    UpdateLevel,
    DeleteLevel,
    AILevelsCreationData,
    DrawingWalls,
    DrawSingleFamilyInstanceData,
    DrawAIFamilyInstancesData,
    Revit_UpdateDoorTypes,
    Revit_OneClickRespond,
    Revit_SyncCamera,
    Revit_CommandClick,
    Revit_InitViewer,
    Revit_UpdateWindowTypes,
    Revit_UpdateWallTypes,
    Revit_UpdateLCCPath,
    Revit_UpdateLevels,
    Revit_UpdateDoorPositions,
    Revit_ViewExported,
    Revit_UpdateWindowPositions,
    Revit_UpdateWallCorners,
}
