namespace DordaTra
{
    public enum ECameraType
    {
        None,
        // the single 3D view: UIEditingCanvas.SetViewMode(MainCameraPerspective) leaves the multi views (its None branch)
        MainCameraPerspective = None,
        TopCameraOrth,
        FrontCameraOrth,
        LeftCameraOrth,
        FreeSideCameraOrth
    }
}
