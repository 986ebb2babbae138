/// <summary>
/// Names three split choices; Center comes first, so it is the default value.
/// </summary>
internal enum SplitHeuristic
{
    Center,
    Average,
    SAH
}
