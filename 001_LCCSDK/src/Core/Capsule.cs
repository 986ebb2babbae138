/*
 * Models a capsule as the segment from Start to End swept by Radius, and gives a padded
 * axis-aligned box for coarse overlap tests against Unity Bounds. ApplyMatrix4 and Translate
 * change this instance in place, while Clone returns an independent one.
 */
using Unity.Mathematics;

namespace RensaVia
{
    /// <summary>
    /// 胶囊体
    /// </summary>
    public class Capsule
    {
        internal UnityEngine.Vector3 Start; //起始点
        internal UnityEngine.Vector3 End; //结束点
        internal float Radius; //半径

        /// <summary>
        /// Returns true only when all four nested tests pass: an endpoint is within radius outside
        /// min_x, an endpoint within radius outside max_x, and likewise for y; different endpoints
        /// may satisfy different tests.
        /// </summary>
        internal bool CheckCellEdge(float p1_x, float p1_y, float p2_x, float p2_y, float min_x, float max_x, float min_y, float max_y, float radius)
        {
            if (min_x - p1_x < radius || min_x - p2_x < radius)
                if (p1_x - max_x < radius || p2_x - max_x < radius)
                    if (min_y - p1_y < radius || min_y - p2_y < radius)
                        return p1_y - max_y < radius || p2_y - max_y < radius;
            return false;
        }

        internal UnityEngine.Bounds GetBoundsEmpty()
        {
            UnityEngine.Bounds aabb = default(UnityEngine.Bounds);
            // The box starts inverted, so the first Encapsulate collapses it onto Start rather
            // than stretching a default box at the origin.
            aabb.SetMinMax((UnityEngine.Vector3.one * 2147483647F), ((UnityEngine.Vector3.one * -2147483648F)));
            aabb.Encapsulate(Start); //包围起始点
            aabb.Encapsulate(End); //包围结束点
            // Padding by Radius covers the end spheres: Start (0,0,0), End (2,0,0), Radius 1 gives
            // min (-1,-1,-1), max (3,1,1).
            aabb.min -= UnityEngine.Vector3.one * Radius; //调整最小边界
            aabb.max += UnityEngine.Vector3.one * Radius; //调整最大边界
            return aabb; //返回包围盒
        }

        public UnityEngine.Vector3 GetCenter()
        {
            return (Start + End) * 0.5f; //起点+终点计算中心点
        }

        public Capsule(UnityEngine.Vector3 start = default, UnityEngine.Vector3 end = default, float radius = 1F)
        {
            this.Start = start; //起始点
            this.End = end; //结束点
            this.Radius = radius; //半径
        }

        public void Set(UnityEngine.Vector3 start, UnityEngine.Vector3 end, float radius)
        {
            Start = start; //设置起始点
            End = end; //设置结束点
            Radius = radius;
        }

        /// <summary>
        /// 是否与box相交
        /// </summary>
        internal bool OverlapsEmpty(UnityEngine.Bounds box)
        {
            // Box against box only, so this can report true where the rounded capsule itself
            // misses.
            return GetBoundsEmpty().Intersects(box); //检查包围盒交集
        }

        public Capsule ApplyMatrix4(UnityEngine.Matrix4x4 matrix)
        {
            // Radius is left unchanged, so a scaling matrix moves the endpoints but not the
            // thickness.
            Start = matrix.MultiplyPoint(Start);
            End = matrix.MultiplyPoint(End);
            // Returning this allows chaining, such as Clone().ApplyMatrix4(m).
            return this;
        }

        public Capsule Clone()
        {
            return new Capsule(Start, End, Radius); //返回新胶囊体
        }

        public void Translate(UnityEngine.Vector3 v)
        {
            Start += v;
            End += v;
        }

        /// <summary>
        /// 拷贝
        /// </summary>
        public void Copy(Capsule capsule)
        {
            Start = capsule.Start;
            End = capsule.End;
            Radius = capsule.Radius;
        }
    }
}
