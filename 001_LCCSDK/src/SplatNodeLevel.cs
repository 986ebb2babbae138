/*
 * Groups SplatRenderer instances for one level, keyed by uint ids.
 */
using System.Collections.Generic;

internal class SplatNodeLevel
{
    public int level;

    public Dictionary<uint, SplatRenderer> nodes;
}
