/*
 * Packs a pose into a flat byte array of 32-bit floats in the platform's native byte order, with
 * no header or length prefix. SerializeToBytes02 writes every field, storing the fifteen offsets
 * as three runs: all x values, then all y, then all z. SerializeToBytes06 writes the same fields
 * in the same order but leaves out the offsets. Both write the rotation with w before x, y and z.
 */
using System;
using Unity.Mathematics;

internal struct PoseData {
	#region Vector
	internal float3 Position;
	internal float3 Scale;
	internal float3 Pivot;
	#endregion

	#region Bindings
	/// <summary>
	/// Only SerializeToBytes02 reads this array, and only its first 15 entries. A null or shorter
	/// array makes it throw, and any extra entries are dropped.
	/// </summary>
	internal float3[] Offsets;
	internal float Weight;
	internal float3 Direction;
	internal float4 Rotation;
	#endregion

	#region Binary
		internal byte[] SerializeToBytes02() {
			// 248 bytes: 9 floats for position, scale and pivot (bytes 0–35), 45 offset floats
			// (36–215), then 8 floats for weight, direction and rotation (216–247).
			var binary = new byte[15 * 4 * 3 + 17 * 4];
			System.BitConverter.TryWriteBytes(binary.AsSpan(0), Position.x);
			System.BitConverter.TryWriteBytes(binary.AsSpan(4), Position.y);
			System.BitConverter.TryWriteBytes(binary.AsSpan(8), Position.z);
			System.BitConverter.TryWriteBytes(binary.AsSpan(12), Scale.x);
			System.BitConverter.TryWriteBytes(binary.AsSpan(16), Scale.y);
			System.BitConverter.TryWriteBytes(binary.AsSpan(20), Scale.z);
			System.BitConverter.TryWriteBytes(binary.AsSpan(24), Pivot.x);
			System.BitConverter.TryWriteBytes(binary.AsSpan(28), Pivot.y);
			System.BitConverter.TryWriteBytes(binary.AsSpan(32), Pivot.z);
			// Entry i's x sits at 36 + 4i, its y 60 bytes later and its z 120 bytes later, so i =
			// 2 lands at 44, 104 and 164.
			for (var i = 0; i < 15; i++) {
				System.BitConverter.TryWriteBytes(binary.AsSpan(36 + i * 4), Offsets[i].x);
			}
			for (var i = 0; i < 15; i++) {
				System.BitConverter.TryWriteBytes(binary.AsSpan(96 + i * 4), Offsets[i].y);
			}
			for (var i = 0; i < 15; i++) {
				System.BitConverter.TryWriteBytes(binary.AsSpan(156 + i * 4), Offsets[i].z);
			}
			System.BitConverter.TryWriteBytes(binary.AsSpan(216), Weight);
			System.BitConverter.TryWriteBytes(binary.AsSpan(220), Direction.x);
			System.BitConverter.TryWriteBytes(binary.AsSpan(224), Direction.y);
			System.BitConverter.TryWriteBytes(binary.AsSpan(228), Direction.z);
			// The rotation goes out as w, x, y, z, which differs from float4's x, y, z, w field
			// order, so a reader must map the components back.
			System.BitConverter.TryWriteBytes(binary.AsSpan(232), Rotation.w);
			System.BitConverter.TryWriteBytes(binary.AsSpan(236), Rotation.x);
			System.BitConverter.TryWriteBytes(binary.AsSpan(240), Rotation.y);
			System.BitConverter.TryWriteBytes(binary.AsSpan(244), Rotation.z);
			return binary;
		}

		internal byte[] SerializeToBytes06() {
			// 68 bytes is 17 floats: the 248-byte layout minus its 180 offset bytes, so the weight
			// starts at byte 36 instead of 216.
			var return_value = new byte[68];
			System.BitConverter.TryWriteBytes(return_value.AsSpan(0), Position.x);
			System.BitConverter.TryWriteBytes(return_value.AsSpan(4), Position.y);
			System.BitConverter.TryWriteBytes(return_value.AsSpan(8), Position.z);
			System.BitConverter.TryWriteBytes(return_value.AsSpan(12), Scale.x);
			System.BitConverter.TryWriteBytes(return_value.AsSpan(16), Scale.y);
			System.BitConverter.TryWriteBytes(return_value.AsSpan(20), Scale.z);
			System.BitConverter.TryWriteBytes(return_value.AsSpan(24), Pivot.x);
			System.BitConverter.TryWriteBytes(return_value.AsSpan(28), Pivot.y);
			System.BitConverter.TryWriteBytes(return_value.AsSpan(32), Pivot.z);
			System.BitConverter.TryWriteBytes(return_value.AsSpan(36), Weight);
			System.BitConverter.TryWriteBytes(return_value.AsSpan(40), Direction.x);
			System.BitConverter.TryWriteBytes(return_value.AsSpan(44), Direction.y);
			System.BitConverter.TryWriteBytes(return_value.AsSpan(48), Direction.z);
			System.BitConverter.TryWriteBytes(return_value.AsSpan(52), Rotation.w);
			System.BitConverter.TryWriteBytes(return_value.AsSpan(56), Rotation.x);
			System.BitConverter.TryWriteBytes(return_value.AsSpan(60), Rotation.y);
			System.BitConverter.TryWriteBytes(return_value.AsSpan(64), Rotation.z);
			return return_value;
		}
	#endregion
}
