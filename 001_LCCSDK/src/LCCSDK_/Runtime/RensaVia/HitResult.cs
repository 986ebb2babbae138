/*
 * Describes the outcome of one hit test: whether it hit, where, the surface normal, distances,
 * alpha and scale.
 */
namespace RensaVia
{
    public struct HitResult
    {
    	public bool isHit;
    	public float distance;
    	public UnityEngine.Vector3 hitPos;
    	public UnityEngine.Vector3 normal;
    	public float hitAlpha;
        /// <summary>
        /// 相对起点距离，用于统一不同格式数据计算结果 
        /// </summary>
        public float dist2Origin;

        public float scale;

        /// <summary>
        /// Only isHit comes from the argument; distance and dist2Origin start at Config values,
        /// whereas default(HitResult) leaves them zero.
        /// </summary>
        public HitResult(bool _isHit) {
            this.isHit = _isHit;
            this.distance = Config.MinWeight;
            this.hitPos = UnityEngine.Vector3.zero;
            this.normal = UnityEngine.Vector3.zero;
            this.hitAlpha = 0f;
            this.scale = 0f;
            this.dist2Origin = Config.MaxPercent;
    	}
    }
} // namespace RensaVia
