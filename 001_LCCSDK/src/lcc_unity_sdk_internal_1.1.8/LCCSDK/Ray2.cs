/*
 * Holds a mutable ray (origin, direction, maximum parameter) and tests it against triangles and
 * axis-aligned boxes, writing hit data into a HitResult. The ray is filled by the constructor, by
 * any SetRayNN overload, or copied from another Ray2 with a CopyRayNN overload. Each setter
 * returns the same instance, so one object can be refilled and chained, e.g. ray.SetRay01(o,
 * d).IntersectTriangle01(...). Both intersection methods only read the three fields, so one
 * instance can be reused across many tests. Only the constructor replaces a zero direction; the
 * setters and copies store whatever they receive.
 */
using RensaVia;
using UnityEngine;

/// <summary>存储射线的起始点和射线在世界空间中的方向，以及射线的最大距离</summary>
internal class Ray2 {
/// <summary>
/// Start point of the ray in world space; both tests measure from here.
/// </summary>
internal Vector3 Origin;
/// <summary>
/// Not normalized by any code here. Both tests report distance as a multiple of this vector, so it
/// equals world distance only when the vector has unit length.
/// </summary>
internal Vector3 Direction;
/// <summary>
/// Upper limit on the hit parameter, checked by IntersectTriangle01 only. The default of positive
/// infinity lets every forward hit through.
/// </summary>
internal float MaxDistance;

/// <summary>射线与三角形相交判断</summary>
/// <param name="v1">三角形v1</param>
/// <param name="v2">三角形v2</param>
/// <param name="v3">三角形v3</param>
/// <param name="singleSided">单面检测用。正面相交不判断负面相交</param>
/// <param name="hitResult">相交结果。仅在相交时有效</param>
internal bool IntersectTriangle01(Vector3 v1,Vector3 v2,Vector3 v3,bool singleSided,out HitResult hitResult) {
// Cleared first because every rejecting branch returns without touching it, so a false result
// leaves a default HitResult.
hitResult = default(HitResult);
// 三角形的两条边
Vector3 edge1 = v2 - v1;
// The normal below is edge1 × edge2. Its direction follows the winding v1→v2→v3 and its length is
// twice the triangle area; it is not normalized, and hitResult.normal receives this raw vector.
Vector3 edge2 = v3 - v1;
// 三角形的法向量
Vector3 normal = Vector3.Cross(edge1,edge2);
// 计算点积（射线与三角形法向量），若点积为 0 则平行
float det = Vector3.Dot(this.Direction, normal);
// sign turns a negative det into a positive one, so later tests compare against det without
// dividing. u, v and t are multiplied by the same sign, which keeps u/det, v/det and t/det
// unchanged.
int sign;
// det > 0 means the ray travels along the winding normal. With singleSided, only rays moving
// against the normal (det < 0) are accepted.
if (det > 0) {// 射线方向与三角形法向一致
if(singleSided){// 单面检测
return false;
}else {
sign = 1;
}
} else if (det < 0) { // 射线方向与三角形法向相反
sign = -1;
det = -det;
} else {
// det is exactly zero (ray parallel to the plane) or NaN, since NaN fails both comparisons above;
// either way there is no hit.
return false;
}
// 三角形顶点v1 到 射线原点的向量
Vector3 toOrigin = this.Origin - v1;

// 求垂直矢量
Vector3 perpendicular = Vector3.Cross(toOrigin, edge2);

// 求重心坐标 u
float u = sign * Vector3.Dot(this.Direction, perpendicular);
// u is the weight of v2 scaled by det, where the point is v1 + (u/det)·edge1 + (v/det)·edge2. A
// negative value puts the point beyond edge v1–v3.
if (u < 0) {
return false;
}
// 求垂直矢量
perpendicular = Vector3.Cross(edge1, toOrigin);

// 求重心坐标 v
float v = sign * Vector3.Dot(this.Direction, perpendicular);
// v is the weight of v3 scaled by det; a negative value means the point is beyond edge v1–v2.
if (v < 0) {
return false;
}

// 判断交点是否在三角形内
if (u + v > det) {
// With both weights non-negative, u + v > det means u/det + v/det > 1, past edge v2–v3. Worked
// case: v1=(0,0,0), v2=(1,0,0), v3=(0,1,0), origin (0.25,0.25,1), direction (0,0,-1). det=-1 gives
// sign=-1 and det=1; then u=0.25 and v=0.25, sum 0.5, so the test continues.
return false;
}
// 射线原点 到 三角形交点的距离
float t = -sign * Vector3.Dot(toOrigin, normal);
// t is the hit parameter scaled by det; a negative value means the plane lies behind the origin.
// In the worked case t = 1.
if (t < 0) {
return false;
}
// 求 距离
float distance = t / det;
// distance = t/det is a parameter along Direction, 1 in the worked case with a hit at
// (0.25,0.25,0). A hit exactly at MaxDistance still counts.
if (distance > this.MaxDistance) {
return false;
}

// 求交点
Vector3 hitPos = this.Origin + this.Direction * distance;

hitResult.hitPos = hitPos;
hitResult.normal = normal;
hitResult.distance = distance;
return true;
}
/// <summary>イニシャライザ</summary>
/// <param name="origin">レイ開始地点</param>
/// <param name="direction">レイ向き</param>
/// <param name="maxDistance">最大距離</param>
internal Ray2 SetRay01(Vector3 origin,Vector3 direction,float maxDistance = float.PositiveInfinity) {
// Stores the arguments as given, with no zero-direction substitution unlike the constructor, and
// returns this so calls can be chained.
this.Origin = origin;
this.Direction = direction;
this.MaxDistance = maxDistance;
return this;
}
internal Ray2 CopyRay01(Ray2 source) {
// Copies all three fields from source; Vector3 is a struct, so later changes to source do not
// affect this ray. A null source throws NullReferenceException before any field changes.
Origin = source.Origin;
Direction = source.Direction;
MaxDistance = source.MaxDistance;
return this;
}
internal Ray2 CopyRay02(Ray2 source) {
// Same body as CopyRay01, as are the other CopyRayNN overloads.
Origin = source.Origin;
Direction = source.Direction;
MaxDistance = source.MaxDistance;
return this;
}
internal Ray2 SetRay02(Vector3 origin,Vector3 direction,float maxDistance = float.PositiveInfinity) {
// Same body as SetRay01, as are the other SetRayNN overloads.
this.Origin = origin;
this.Direction = direction;
this.MaxDistance = maxDistance;
return this;
}
internal Ray2 SetRay03(Vector3 origin,Vector3 direction,float maxDistance = float.PositiveInfinity) {
this.Origin = origin;
this.Direction = direction;
this.MaxDistance = maxDistance;
return this;
}
internal Ray2 SetRay04(Vector3 origin,Vector3 direction,float maxDistance = float.PositiveInfinity) {
this.Origin = origin;
this.Direction = direction;
this.MaxDistance = maxDistance;
return this;
}
internal Ray2 SetRay05(Vector3 origin,Vector3 direction,float maxDistance = float.PositiveInfinity) {
this.Origin = origin;
this.Direction = direction;
this.MaxDistance = maxDistance;
return this;
}
internal Ray2 SetRay06(Vector3 origin,Vector3 direction,float maxDistance = float.PositiveInfinity) {
this.Origin = origin;
this.Direction = direction;
this.MaxDistance = maxDistance;
return this;
}
internal Ray2 SetRay07(Vector3 origin,Vector3 direction,float maxDistance = float.PositiveInfinity) {
this.Origin = origin;
this.Direction = direction;
this.MaxDistance = maxDistance;
return this;
}
internal Ray2 SetRay08(Vector3 origin,Vector3 direction,float maxDistance = float.PositiveInfinity) {
this.Origin = origin;
this.Direction = direction;
this.MaxDistance = maxDistance;
return this;
}
internal Ray2 CopyRay03(Ray2 source) {
Origin = source.Origin;
Direction = source.Direction;
MaxDistance = source.MaxDistance;
return this;
}
internal Ray2 SetRay09(Vector3 origin,Vector3 direction,float maxDistance = float.PositiveInfinity) {
this.Origin = origin;
this.Direction = direction;
this.MaxDistance = maxDistance;
return this;
}
internal Ray2 SetRay10(Vector3 origin,Vector3 direction,float maxDistance = float.PositiveInfinity) {
this.Origin = origin;
this.Direction = direction;
this.MaxDistance = maxDistance;
return this;
}
internal Ray2 SetRay11(Vector3 origin,Vector3 direction,float maxDistance = float.PositiveInfinity) {
this.Origin = origin;
this.Direction = direction;
this.MaxDistance = maxDistance;
return this;
}
/// <summary>コンストラクタ</summary>
/// <param name="origin">レイ開始地点</param>
/// <param name="direction">レイ向き。ゼロの場合は (0, 0, -1)</param>
/// <param name="maxDistance">最大距離</param>
internal Ray2(Vector3 origin,Vector3 direction,float maxDistance = float.PositiveInfinity) {
this.Origin = origin;
// A zero direction is replaced by (0,0,-1). Unity's Vector3 == is approximate, so near-zero
// vectors are replaced as well.
this.Direction = direction == default(Vector3) ? new Vector3(0f, 0f, -1f) : direction;
this.MaxDistance = maxDistance;
}
internal Ray2 CopyRay04(Ray2 source) {
Origin = source.Origin;
Direction = source.Direction;
MaxDistance = source.MaxDistance;
return this;
}
internal Ray2 CopyRay05(Ray2 source) {
Origin = source.Origin;
Direction = source.Direction;
MaxDistance = source.MaxDistance;
return this;
}
internal Ray2 SetRay12(Vector3 origin,Vector3 direction,float maxDistance = float.PositiveInfinity) {
this.Origin = origin;
this.Direction = direction;
this.MaxDistance = maxDistance;
return this;
}
internal Ray2 CopyRay06(Ray2 source) {
Origin = source.Origin;
Direction = source.Direction;
MaxDistance = source.MaxDistance;
return this;
}
internal Ray2 SetRay13(Vector3 origin,Vector3 direction,float maxDistance = float.PositiveInfinity) {
this.Origin = origin;
this.Direction = direction;
this.MaxDistance = maxDistance;
return this;
}
internal Ray2 SetRay14(Vector3 origin,Vector3 direction,float maxDistance = float.PositiveInfinity) {
this.Origin = origin;
this.Direction = direction;
this.MaxDistance = maxDistance;
return this;
}
internal Ray2 CopyRay07(Ray2 source) {
Origin = source.Origin;
Direction = source.Direction;
MaxDistance = source.MaxDistance;
return this;
}
internal Ray2 SetRay15(Vector3 origin,Vector3 direction,float maxDistance = float.PositiveInfinity) {
this.Origin = origin;
this.Direction = direction;
this.MaxDistance = maxDistance;
return this;
}
internal Ray2 CopyRay08(Ray2 source) {
Origin = source.Origin;
Direction = source.Direction;
MaxDistance = source.MaxDistance;
return this;
}
internal Ray2 CopyRay09(Ray2 source) {
Origin = source.Origin;
Direction = source.Direction;
MaxDistance = source.MaxDistance;
return this;
}
internal Ray2 CopyRay10(Ray2 source) {
Origin = source.Origin;
Direction = source.Direction;
MaxDistance = source.MaxDistance;
return this;
}
internal Ray2 SetRay16(Vector3 origin,Vector3 direction,float maxDistance = float.PositiveInfinity) {
this.Origin = origin;
this.Direction = direction;
this.MaxDistance = maxDistance;
return this;
}
internal Ray2 SetRay17(Vector3 origin,Vector3 direction,float maxDistance = float.PositiveInfinity) {
this.Origin = origin;
this.Direction = direction;
this.MaxDistance = maxDistance;
return this;
}
internal Ray2 CopyRay11(Ray2 source) {
Origin = source.Origin;
Direction = source.Direction;
MaxDistance = source.MaxDistance;
return this;
}
internal Ray2 CopyRay12(Ray2 source) {
Origin = source.Origin;
Direction = source.Direction;
MaxDistance = source.MaxDistance;
return this;
}
internal Ray2 CopyRay13(Ray2 source) {
Origin = source.Origin;
Direction = source.Direction;
MaxDistance = source.MaxDistance;
return this;
}
internal Ray2 CopyRay14(Ray2 source) {
Origin = source.Origin;
Direction = source.Direction;
MaxDistance = source.MaxDistance;
return this;
}
internal Ray2 SetRay18(Vector3 origin,Vector3 direction,float maxDistance = float.PositiveInfinity) {
this.Origin = origin;
this.Direction = direction;
this.MaxDistance = maxDistance;
return this;
}
internal Ray2 SetRay19(Vector3 origin,Vector3 direction,float maxDistance = float.PositiveInfinity) {
this.Origin = origin;
this.Direction = direction;
this.MaxDistance = maxDistance;
return this;
}
internal Ray2 SetRay20(Vector3 origin,Vector3 direction,float maxDistance = float.PositiveInfinity) {
this.Origin = origin;
this.Direction = direction;
this.MaxDistance = maxDistance;
return this;
}
internal Ray2 CopyRay15(Ray2 source) {
Origin = source.Origin;
Direction = source.Direction;
MaxDistance = source.MaxDistance;
return this;
}
internal Ray2 SetRay21(Vector3 origin,Vector3 direction,float maxDistance = float.PositiveInfinity) {
this.Origin = origin;
this.Direction = direction;
this.MaxDistance = maxDistance;
return this;
}
internal Ray2 SetRay22(Vector3 origin,Vector3 direction,float maxDistance = float.PositiveInfinity) {
this.Origin = origin;
this.Direction = direction;
this.MaxDistance = maxDistance;
return this;
}
internal Ray2 SetRay23(Vector3 origin,Vector3 direction,float maxDistance = float.PositiveInfinity) {
this.Origin = origin;
this.Direction = direction;
this.MaxDistance = maxDistance;
return this;
}
internal Ray2 CopyRay16(Ray2 source) {
Origin = source.Origin;
Direction = source.Direction;
MaxDistance = source.MaxDistance;
return this;
}
internal Ray2 SetRay24(Vector3 origin,Vector3 direction,float maxDistance = float.PositiveInfinity) {
this.Origin = origin;
this.Direction = direction;
this.MaxDistance = maxDistance;
return this;
}
internal Ray2 CopyRay17(Ray2 source) {
Origin = source.Origin;
Direction = source.Direction;
MaxDistance = source.MaxDistance;
return this;
}
internal Ray2 SetRay25(Vector3 origin,Vector3 direction,float maxDistance = float.PositiveInfinity) {
this.Origin = origin;
this.Direction = direction;
this.MaxDistance = maxDistance;
return this;
}
internal Ray2 CopyRay18(Ray2 source) {
Origin = source.Origin;
Direction = source.Direction;
MaxDistance = source.MaxDistance;
return this;
}
internal Ray2 CopyRay19(Ray2 source) {
Origin = source.Origin;
Direction = source.Direction;
MaxDistance = source.MaxDistance;
return this;
}
internal Ray2 SetRay26(Vector3 origin,Vector3 direction,float maxDistance = float.PositiveInfinity) {
this.Origin = origin;
this.Direction = direction;
this.MaxDistance = maxDistance;
return this;
}
internal Ray2 SetRay27(Vector3 origin,Vector3 direction,float maxDistance = float.PositiveInfinity) {
this.Origin = origin;
this.Direction = direction;
this.MaxDistance = maxDistance;
return this;
}
internal Ray2 SetRay28(Vector3 origin,Vector3 direction,float maxDistance = float.PositiveInfinity) {
this.Origin = origin;
this.Direction = direction;
this.MaxDistance = maxDistance;
return this;
}
internal Ray2 CopyRay20(Ray2 source) {
Origin = source.Origin;
Direction = source.Direction;
MaxDistance = source.MaxDistance;
return this;
}
internal Ray2 CopyRay21(Ray2 source) {
Origin = source.Origin;
Direction = source.Direction;
MaxDistance = source.MaxDistance;
return this;
}
internal Ray2 SetRay29(Vector3 origin,Vector3 direction,float maxDistance = float.PositiveInfinity) {
this.Origin = origin;
this.Direction = direction;
this.MaxDistance = maxDistance;
return this;
}
/// <summary>レイとバウンディングボックス AABB(Axis Aligned Bounding Box)との交差判定（スラブ法）</summary>
/// <param name="bounds">バウンディングボックス範囲。</param>
/// <param name="hitResult">レイキャスト結果。交差した場合のみ有効。</param>
internal bool IntersectBounds23(Bounds bounds,out HitResult hitResult) {
// Only hitPos and distance are filled on a hit. normal stays at its default, and MaxDistance is
// not compared here.
hitResult = default(HitResult);
float tMin, tMax, tyMin, tyMax, tzMin, tzMax;
  // Floating-point division: a zero component gives ±Infinity instead of throwing. The sign of
  // that zero picks the branch below, since 1/-0f is -Infinity.
  float invDirX = 1 / this.Direction.x;
  float invDirY = 1 / this.Direction.y;
  float invDirZ = 1 / this.Direction.z;
  Vector3 origin = this.Origin;

// When the direction is negative the near and far slab planes swap, so each pair becomes (entry,
// exit) for its axis.
if (invDirX >= 0) {
tMin = (bounds.min.x - origin.x) * invDirX;
tMax = (bounds.max.x - origin.x) * invDirX;
}
else {
tMin = (bounds.max.x - origin.x) * invDirX;
tMax = (bounds.min.x - origin.x) * invDirX;
}
if (invDirY >= 0) {
tyMin = (bounds.min.y - origin.y) * invDirY;
tyMax = (bounds.max.y - origin.y) * invDirY;
}
else {
tyMin = (bounds.max.y - origin.y) * invDirY;
tyMax = (bounds.min.y - origin.y) * invDirY;
}
// Disjoint x and y intervals mean the ray leaves one slab before it enters the other.
if (tMin > tyMax || tyMin > tMax) {
return false;
}
// Narrows to the overlap of the intervals. 0 × Infinity yields NaN when the origin lies exactly on
// a slab plane with a zero direction component. A NaN tMin or tMax is then replaced by the y value
// instead of carrying forward.
if (tyMin > tMin || float.IsNaN(tMin)) {
tMin = tyMin;
}
if (tyMax < tMax || float.IsNaN(tMax)) {
tMax = tyMax;
}
if (invDirZ >= 0) {
tzMin = (bounds.min.z - origin.z) * invDirZ;
tzMax = (bounds.max.z - origin.z) * invDirZ;
}
else {
tzMin = (bounds.max.z - origin.z) * invDirZ;
tzMax = (bounds.min.z - origin.z) * invDirZ;
}
// Same overlap test against the z slab, using the interval already narrowed by y.
if (tMin > tzMax || tzMin > tMax) {
return false;
}
if (tzMin > tMin || float.IsNaN(tMin)) {
tMin = tzMin;
}
if (tzMax < tMax || float.IsNaN(tMax)) {
tMax = tzMax;
}

// An exit behind the origin means the whole box lies behind the ray.
if (tMax < 0) {
return false;
}
  // Clamping to 0 makes a ray that starts inside the box report distance 0 at its own origin.
  // Example: box (0,0,0)-(2,2,2), origin (-1,1,1), direction (1,0,0). x gives [1,3]; y and z give
  // [-∞,+∞] from 1/0, so distance is 1 and hitPos is (0,1,1). With origin y = 3 instead, y gives
  // [-∞,-∞] and the first overlap check rejects the ray.
  float distance = Mathf.Max(0, tMin);
  Vector3 hitPos = origin + this.Direction * distance;

  hitResult.hitPos = hitPos;
  hitResult.distance = distance;
  return true;
  }
internal Ray2 CopyRay22(Ray2 source) {
Origin = source.Origin;
Direction = source.Direction;
MaxDistance = source.MaxDistance;
return this;
}
/// <summary>
/// Same body as SetRay01.
/// </summary>
internal Ray2 SetRay30(Vector3 origin,Vector3 direction,float maxDistance = float.PositiveInfinity) {
this.Origin = origin;
this.Direction = direction;
this.MaxDistance = maxDistance;
return this;
}
internal Ray2 CopyRay23(Ray2 source) {
Origin = source.Origin;
Direction = source.Direction;
MaxDistance = source.MaxDistance;
return this;
}
internal Ray2 CopyRay24(Ray2 source) {
Origin = source.Origin;
Direction = source.Direction;
MaxDistance = source.MaxDistance;
return this;
}
internal Ray2 CopyRay25(Ray2 source) {
Origin = source.Origin;
Direction = source.Direction;
MaxDistance = source.MaxDistance;
return this;
}
/// <summary>
/// Same body as CopyRay01; a null source throws before any field changes.
/// </summary>
internal Ray2 CopyRay26(Ray2 source) {
Origin = source.Origin;
Direction = source.Direction;
MaxDistance = source.MaxDistance;
return this;
}
}
