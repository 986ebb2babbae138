/// <summary>
/// Holds mesh position and normal arrays plus ProjectionRange parts, without logic.
/// </summary>
internal class MeshData
{
    internal UnityEngine.Vector3[] Positions;
    internal UnityEngine.Vector3[] Normals;
    internal ProjectionRange[] Parts;

    public MeshData()
    {
    }
}
