/*
 * Wraps one public boolean flag, set through the constructor.
 */
using UnityEngine;

internal class UsageFlags
{
    public bool isUesed;
    public UsageFlags(bool _isUesed)
    {
        isUesed = _isUesed;
    }
}
