/*
 * Adds a Matrix4x4 extension returning the inverse transpose, the usual matrix for transforming
 * surface normals.
 */
using UnityEngine;













// Namespaces
namespace RensaVia {
	#region System Type Extensions
	
	public static class Matrix4x4Extensions {
		public static Matrix4x4 GetNormalMatrix(this Matrix4x4 matrix) {
			return matrix.inverse.transpose;
		}
	}

	#endregion
}
