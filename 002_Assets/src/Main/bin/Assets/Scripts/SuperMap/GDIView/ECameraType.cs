namespace DordaTra
{
    public enum ECameraType
    {
        None,
        MainCameraPerspective,
        TopCameraOrth,
        FrontCameraOrth,
        LeftCameraOrth,
        FreeSideCameraOrth
    }
}
