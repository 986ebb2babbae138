namespace DordaTra
{
    public enum ECameraType
    {
        None,
        // the single 3D view: the panels go back to it with SetViewMode(MainCameraPerspective), which SetViewMode reads as None
        MainCameraPerspective = None,
        TopCameraOrth,
        FrontCameraOrth,
        LeftCameraOrth,
        FreeSideCameraOrth
    }
}
