/// <summary>
/// Wraps one mutable bool, isUesed, set by the constructor and changeable afterwards.
/// </summary>
internal class UsageFlag
{
    public bool isUesed;

    public UsageFlag(bool _isUesed) 
    {
        isUesed = _isUesed;
    }
}
