/// <summary>
/// Lists shape kinds; NULL comes first, so it is the default value 0.
/// </summary>
internal enum ShapeKind
{
    NULL,
    Box,
    Boxes,
    Polygon,
    Mix
}
