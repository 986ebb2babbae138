/*
 * Holds one interval of scalar projections onto an axis and uses such intervals for a
 * separating-axis overlap test. Each Project method rebuilds min and max from scratch from dot
 * products of a Bounds' eight corners, from dot products of a point array, or from one named
 * coordinate. BoxesIntersect projects each mesh's Positions onto the other mesh's first three
 * Normals and returns false as soon as one of these intervals is disjoint from the matching stored
 * Parts range.
 */
using UnityEngine;

/// <summary>
/// DOP即Discrete Oriented Polyhedron，离散向量多面体
/// DOP法是一种基于凸多面体的有效碰撞检测方法
/// OBB 方向包围盒，6DOP 方向包围盒等，均是Discrete Oriented Polyhedron的特例
/// </summary>
class ProjectionRange 
{
    /// <summary>
    /// Starts inverted (+inf, -inf) so the first projected value becomes both min and max; a range
    /// left untouched, or filled from an empty array, counts as separated from every range.
    /// </summary>
    float min = float.PositiveInfinity ;
    float max = float.NegativeInfinity;
    

    // 两个投影区间不重叠即为分离
    internal bool IsSeparatedFrom(ProjectionRange other)
    {
            // Touching ends count as overlap: [0,2] and [2,5] give 0 > 5 and 2 > 2, both false.
            return min > other.max || other.min > max;
    }

    // AABBToKDOP 
    internal void ProjectBoundsAllCorners(Vector3 normal,Bounds bounds) {
        float min = float.PositiveInfinity;
        float max = float.NegativeInfinity;
        Vector3 boundboundsNormal = new Vector3();
        // A loop value of 0 picks max and 1 picks min, covering all eight corners; normal is not
        // normalized, so the range scales with its length.
        for(int i=0;i<2;i++){
            for(int j=0;j<2;j++){
                for(int k=0;k<2;k++){
                boundboundsNormal.x = (bounds.min.x) * i + (bounds.max.x)* (1-i);
                boundboundsNormal.y = (bounds.min.y) * j + (bounds.max.y)* (1-j);
                boundboundsNormal.z = (bounds.min.z) * k + (bounds.max.z)* (1-k);
                    float d = Vector3.Dot(normal ,boundboundsNormal);
                    min = Mathf.Min(min,d);
                    max = Mathf.Max(max,d);
                }
            }
        }
        this.min = min;
        this.max = max;

    }
    //CreateDOP
   internal void ProjectPoints(Vector3 normal, Vector3[] points)
    {
        float min = float.PositiveInfinity;
        float max = float.NegativeInfinity;
            foreach (Vector3 point in points)
            {
                float d = Vector3.Dot(normal, point);
                min = Mathf.Min(min, d);
                max = Mathf.Max(max, d);
            }
        this.min = min;
        this.max = max;
        
        // 计算离散向量多面体的投影间隔

    }
    internal void ProjectOnAxisName(Vector3[] points, string axis){
        float min = float.PositiveInfinity;
        float max = float.NegativeInfinity;
            foreach (Vector3 point in points)
            {
                float d = 0f;
                // Matching is case-sensitive; any other string leaves d at 0 for every point,
                // giving [0, 0].
                switch (axis)
                {
                    case "x":
                        d = point.x;
                        break;
                    case "y":
                        d = point.y;
                        break;
                    case "z":
                        d = point.z;
                        break;
                }
                min = Mathf.Min(min, d);
                max = Mathf.Max(max, d);
            }
        this.min = min;
        this.max = max;

    }
    //dop法求两个三棱面相交 存在方向向量要和三棱面的垂直
      internal static bool BoxesIntersect(MeshData A, MeshData B) {
        ProjectionRange AxisDop = new ProjectionRange();
        Vector3[] vertexA = A.Positions;
        Vector3[] vertexB = B.Positions;
        ProjectionRange[] pushAdopA = A.Parts;
        ProjectionRange[] pushAdopB = B.Parts;
        Vector3[] planeNormalA = A.Normals;
        Vector3[] planeNormalB = B.Normals;
        // Needs at least three entries in Parts and Normals; true only means none of the six
        // tested axes separates the meshes.
        for(int i=0;i<3;i++) {         
            ProjectionRange pushBoxDOP = pushAdopA[i];
            Vector3 pushBoxVector3A = planeNormalA[i];
            AxisDop.ProjectPoints(pushBoxVector3A,vertexB);
            if(pushBoxDOP.IsSeparatedFrom(AxisDop)){
                return false;
            }

        }

        for(int j=0;j<3;j++){
            ProjectionRange pushBoxDOP = pushAdopB[j];
            Vector3 pushBoxVector3B = planeNormalB[j];
            AxisDop.ProjectPoints(pushBoxVector3B,vertexA);
            if(pushBoxDOP.IsSeparatedFrom(AxisDop)){
                return false;
            }
        }

        return true;
    }

}
