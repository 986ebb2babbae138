/*
 * Serializable box holding its min and max corners as float arrays.
 */
namespace RensaVia
{
	[global::System.Serializable]
	public class AABB
	{
		public AABB()
		{
		}

		public float[] min;

		public float[] max;
	}
}
