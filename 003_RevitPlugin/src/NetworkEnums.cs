// The wire protocol enums shared by the add-in and the viewer (the viewer project compiles this file too).
using System;

namespace DordaTra;

public enum ENetworkRole
{
    Revit,
    Viewer
}

/// <summary>
/// Values follow declaration order: the four errors are 0 to 3 and OK is 4.
/// </summary>
public enum EWallCreationStatus
{
    Error_LevelMissing = 0,
    Error_WallTypeMissing,
    Error_TopLevelInvalid,
    Error_NeedMorePoints,
    OK
}

/// <summary>
/// Explicit values keep Door at 0 and Window at 1 even if members are reordered.
/// </summary>
public enum EFamilyInstanceType
{
    Door = 0,
    Window = 1
}

[Serializable]
public enum ENetworkDataType
{
    /// <summary>
    /// The default value of the enum is Invalid.
    /// </summary>
    Invalid = 0,
    RevitPluginData,
    ViewerData,
    Ping,
    Pong,
}

[Serializable]
public enum ECameraSyncState
{
    /// <summary>
    /// Zero is Invalid, so an unset state never reads as Start.
    /// </summary>
    Invalid = 0,
    Start,
    Syncing,
    End,
}

/// <summary>
/// Values after None follow declaration order, so Init is 1 and SyncCamera 2; both sides must
/// compile the same order.
/// </summary>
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
