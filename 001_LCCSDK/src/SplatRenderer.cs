/*
 * Draws a splat cloud in Unity from 32-byte records in rawSplatData, which carry a float position
 * at bytes 0–8, opacity at byte 15, three 16-bit scales at 16–20 and a packed rotation at 22. Each
 * record is drawn as one 6-vertex instance through Graphics.RenderPrimitives, and the order comes
 * from sortIndicesBuffer. That buffer is refilled by one of four routes: a compute distance pass
 * followed by GpuSorter or Dx11Sorter, a bitonic pass, or a background CPU sort that is uploaded
 * on a later frame. Data setters, buffer creation and release, and the draw calls share syncRoot.
 * Ray picking reads the same CPU bytes directly, and per-draw shader state lives in
 * renderParams.matProps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RensaVia;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.XR;

internal partial class SplatRenderer
{
	internal uint instanceId;

	/// <summary>
	/// Reference point for IsRayHit's distance test; bounds is built around it from the
	/// constructor's size.
	/// </summary>
	internal Vector3 center;

	internal Bounds bounds;
	/// <summary>
	/// Whole seconds (DateTime ticks / 10,000,000) of the last draw or sort; reset to 0 when data
	/// or buffers are released.
	/// </summary>
	internal long lastSortTicks;

	/// <summary>
	/// Stored by reference from the setters, not copied; 32 bytes per splat, and splatCount must
	/// not exceed Length / 32 or the readers index past the end.
	/// </summary>
	internal byte[] rawSplatData;

	/// <summary>
	/// Uploaded as Config.TileSize bytes per splat, and only when both hasSH and useSH are true.
	/// </summary>
	internal byte[] shCoefficients;

	internal int splatCount;

	internal long pendingTicks;

	internal int gpuSlotCount;

	/// <summary>
	/// hasSH says the model carries SH data and useSH says it is wanted; CreateBuffersWithSH needs
	/// both before it uploads shCoefficients.
	/// </summary>
	private bool hasSH;

	private bool useSH;

	/// <summary>
	/// Set only by the light constructor, which never builds renderParams, so its matProps stays
	/// null; the fade setters check this flag to avoid dereferencing it.
	/// </summary>
	private bool isPlaceholder;

	/// <summary>
	/// Set together with buffersCreated, but the draw paths read this flag outside the lock to
	/// decide whether to take the creating path.
	/// </summary>
	internal bool buffersReady;

	internal bool dataReady;

	private Transform modelTransform;

	private GraphicsBuffer sortIndicesBuffer;
	private GraphicsBuffer sortDistanceBuffer;
	private GraphicsBuffer splatDataBuffer;
	private GraphicsBuffer splatSHBuffer;

	private GraphicsBuffer shapeParamsBuffer;
	private GraphicsBuffer shapeInstanceBuffer;
	private GraphicsBuffer projectionParamsBuffer;
	private GraphicsBuffer colorShapeParamsBuffer;
	private GraphicsBuffer colorShapeInstanceBuffer;
	private GraphicsBuffer colorProjectionParamsBuffer;
	private GpuSorter gpuSorter;

	private GpuSorter.Args gpuSorterArgs;

	private CommandBuffer commandBuffer;

	private ComputeShader distanceShader;

	private ComputeShader sortShader;

	private ComputeShader dx11SortShader;

	private Dx11Sorter dx11Sorter;

	private Dx11Sorter.Args dx11SorterArgs;

	internal object syncRoot = new object();

	private GraphicsDeviceType deviceType;

	/// <summary>
	/// Must match the compute kernels' group size; dispatches use ceil(splatCount / 1024), e.g.
	/// 2500 splats gives (2500 + 1023) / 1024 = 3 groups.
	/// </summary>
	private readonly int threadGroupSize = 1024;

	/// <summary>
	/// CPU-sort keys and the index permutation they drive; allocated lazily in SortOnCpu and nulled
	/// by ReleaseData, which forces reallocation on the next sort.
	/// </summary>
	private uint[] sortKeys;

	private uint[] sortedIndices;

	/// <summary>
	/// Persistent native allocation, so it must be disposed explicitly; SortOnCpu and
	/// DisposeGpuResources both do so when IsCreated.
	/// </summary>
	private NativeArray<Vector3> splatPositions;
	private BitonicSorter bitonicSorter;

	/// <summary>
	/// Per-axis range that the quantized 16-bit scales are lerped into during picking.
	/// </summary>
	private float3 scaleMin, scaleMax;

	private Material material;

	private RenderParams renderParams;

	private Matrix4x4 projectionMatrix;

	private bool buffersCreated;

	private List<Vector4> customVectors;

	/// <summary>
	/// Cycles None -&gt; DataProcessing (task started) -&gt; Sorted (result ready) -&gt; None
	/// (result uploaded in a draw call).
	/// </summary>
	private RenderStatus renderStatus;

	/// <summary>
	/// The property block stores the matrix by value, so this and its identical siblings must be
	/// called again whenever the transform moves.
	/// </summary>
	internal void PushLocalToWorld() {
		renderParams.matProps.SetMatrix(ShaderPropertyIds.PropertyId09, modelTransform.localToWorldMatrix);
	}

	internal void SetModelCenter(Vector3 position) {
		renderParams.matProps.SetVector(ShaderPropertyIds.PropertyId37, position);
	}

	internal void ApplyConfigVectors() {
		renderParams.matProps.SetVectorArray(ShaderPropertyIds.PropertyId40, Config.PaletteColors);
	}

	internal void RefreshLocalToWorld() {
		renderParams.matProps.SetMatrix(ShaderPropertyIds.PropertyId09, modelTransform.localToWorldMatrix);
	}

	/// <summary>
	/// Skipped for placeholders because their matProps is null; the scalar goes into both
	/// components of the vector.
	/// </summary>
	internal void ApplyFadeParams(float value, Matrix4x4 matrix) {
		if (!isPlaceholder)
		{
			renderParams.matProps.SetVector(ShaderPropertyIds.PropertyId12, (Vector4)new Vector2(value, value));
			renderParams.matProps.SetMatrix(ShaderPropertyIds.PropertyId10, matrix);
		}
	}

	internal void ApplyFadeSettings(float value, Matrix4x4 matrix) {
		if (!isPlaceholder)
		{
			renderParams.matProps.SetVector(ShaderPropertyIds.PropertyId12, (Vector4)new Vector2(value, value));
			renderParams.matProps.SetMatrix(ShaderPropertyIds.PropertyId10, matrix);
		}
	}

	/// <summary>
	/// Cheap box test only: true when the ray meets the bounds and the chunk centre lies closer
	/// than Config.MaxPercent to the ray origin.
	/// </summary>
	internal bool IsRayHit(Ray ray) {
		if (splatCount < 1 || !dataReady)
		{
			return false;
		}
		float maxDistance = Config.MaxPercent;
		if (bounds.IntersectRay(ray) && Vector3.Distance(ray.origin, center) < maxDistance)
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// Returns false for a degenerate scale, for opacity 0 or 1 (Log10 gives -infinity or 0, both
	/// below epsilon), or when the ray passes farther from the centre than the largest axis.
	/// Otherwise it takes the ray's closest point v to the centre, maps the offset through the
	/// splat's TRS matrix divided per axis by scale, and returns the Gaussian weight exp(-|a|²) ·
	/// opacity/255. For example, a ray through the centre at opacity 255 gives weight 1.
	/// </summary>
	internal bool TryIntersectSplat(Ray ray, Vector3 splatCenter, Vector3 scale, byte opacity, uint encodedRotation, out Vector3 hitPos, out float hitAlpha) {
		hitPos = Vector3.zero;
		hitAlpha = 0f;
		float epsilon = 1E-07f;
		if (scale.x < epsilon || scale.y < epsilon || scale.z < epsilon)
		{
			return false;
		}
		if (Mathf.Log10(opacity) * 2f < epsilon)
		{
			return false;
		}
		Vector3 p = splatCenter - ray.origin;
		Vector3 projected = Vector3.Project(p, ray.direction);
		if ((projected - p).magnitude > Mathf.Max(scale.x, scale.y, scale.z))
		{
			return false;
		}
		float alpha = opacity / 255f;
		Quaternion quaternion = DecodeRotation(encodedRotation);
		Matrix4x4 identity = Matrix4x4.identity;
		identity.SetTRS(splatCenter, quaternion, scale);
		Vector3 v = projected + ray.origin;
		Vector3 a = identity.MultiplyVector(v - splatCenter);
		a.x /= scale.x;
		a.y /= scale.y;
		a.z /= scale.z;
		float weight = Mathf.Exp(0f - Vector3.Dot(a, a)) * alpha;
		hitPos = v;
		hitAlpha = weight;
		return true;
	}

	/// <summary>
	/// In play mode this takes Camera.main's projection in GPU render-to-texture form; in edit mode
	/// it only toggles the global keyword and leaves projectionMatrix unchanged. Both keyword calls
	/// are global and affect every shader.
	/// </summary>
	private void UpdateProjectionMatrix() {
		if (Application.isPlaying)
		{
			projectionMatrix = GL.GetGPUProjectionMatrix(Camera.main.projectionMatrix, renderIntoTexture: true);
			Shader.DisableKeyword("_USEREDITOR");
		}
		else
		{
			Shader.EnableKeyword("_USEREDITOR");
		}
	}

	internal void SetLocalPivot(Vector3 position) {
		renderParams.matProps.SetVector(ShaderPropertyIds.PropertyId37, position);
	}

	/// <summary>
	/// Used by the matrix/device-sort path. The index and distance buffers hold one 4-byte element
	/// per splat, and splat data keeps its 32-byte stride.
	/// </summary>
	private void CreateBuffersWithSH() {
		sortIndicesBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, splatCount, 4){ name = "SortIndices" };
		sortDistanceBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, splatCount, 4){ name = "SortDistance" };
		splatDataBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Raw, splatCount, 32){ name = "splatData" };
		splatDataBuffer.SetData(rawSplatData);
		renderParams.matProps.SetBuffer(ShaderPropertyIds.PropertyId01, sortIndicesBuffer);
		renderParams.matProps.SetBuffer(ShaderPropertyIds.PropertyId03, splatDataBuffer);
		// The material receives the last valid index (count - 1), while the compute shader below
		// receives the count itself.
		renderParams.matProps.SetInt(ShaderPropertyIds.PropertyId14, splatCount - 1);
		if (hasSH && useSH)
		{
			splatSHBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Raw, splatCount, Config.TileSize){ name = "splatSH" };
			splatSHBuffer.SetData(shCoefficients);
			renderParams.matProps.SetBuffer(ShaderPropertyIds.PropertyId04, splatSHBuffer);
			// Memory is tracked in whole MiB by integer division, e.g. 1,000,000 splats × 32 bytes
			// = 32,000,000 / 1024 / 1024 = 30; ReleaseBuffers subtracts with the same formula.
			GlobalParam.GraphicsMemoryUsage += splatCount * (32 + Config.TileSize) / 1024 / 1024;
		}
		else
		{
			GlobalParam.GraphicsMemoryUsage += splatCount * 32 / 1024 / 1024;
		}
		// Kernel 0 binds only the index buffer and is dispatched here to fill it. Kernel 1 reads
		// splat data and writes distances alongside the indices.
		distanceShader.SetBuffer(0, ShaderPropertyIds.PropertyId17, sortIndicesBuffer);
		distanceShader.SetBuffer(1, ShaderPropertyIds.PropertyId18, sortDistanceBuffer);
		distanceShader.SetBuffer(1, ShaderPropertyIds.PropertyId03, splatDataBuffer);
		distanceShader.SetBuffer(1, ShaderPropertyIds.PropertyId17, sortIndicesBuffer);
		distanceShader.SetInt(ShaderPropertyIds.PropertyId14, splatCount);
		distanceShader.Dispatch(0, (splatCount + threadGroupSize - 1) / threadGroupSize, 1, 1);
		buffersCreated = true;
		buffersReady = true;
	}

	/// <summary>
	/// Runs on a worker Task started by RenderSortedLocked, never touching GPU objects; the result
	/// is uploaded later on the render thread.
	/// </summary>
	private void SortOnCpu(Vector3 cameraPosition) {
		Vector3 _camPosL = cameraPosition;
		// The first run, and the first run after ReleaseData, rebuilds the key/index arrays and
		// pulls each splat's three position floats from byte offsets 0, 4 and 8 of its record.
		if (sortedIndices == null || sortedIndices.Length == 0)
		{
			sortKeys = new uint[splatCount];
			sortedIndices = new uint[splatCount];
			if (splatPositions.IsCreated)
			{
				splatPositions.Dispose();
			}
			splatPositions = new NativeArray<Vector3>(splatCount, Allocator.Persistent, NativeArrayOptions.ClearMemory);
			Parallel.For(0, splatCount, delegate(int i)
			{
				splatPositions[i] = new Vector3(BitConverter.ToSingle(rawSplatData, i * 32), BitConverter.ToSingle(rawSplatData, i * 32 + 4), BitConverter.ToSingle(rawSplatData, i * 32 + 8));
			});
		}
		Parallel.For(0, splatCount, delegate(int i)
		{
			sortedIndices[i] = (uint)i;
			Vector3 p = splatPositions[i] - _camPosL;
			// Distance is scaled by 1000 and rounded to a uint key, e.g. 2.3456 becomes 2346;
			// closer splats can collide only when within about 0.0005 of each other.
			sortKeys[i] = (uint)Math.Round(p.magnitude * 1000.0);
		});
		// Sorts keys ascending and permutes sortedIndices in step, so the index list runs nearest
		// splat first.
		Array.Sort(sortKeys, sortedIndices);
		renderStatus = RenderStatus.Sorted;
	}

	internal SplatRenderer(uint id, Vector3 centerPosition, Vector3 size, Shader shader, ComputeShader distanceComputeShader, ComputeShader sortComputeShader, ComputeShader dx11SortComputeShader, CommandBuffer sortCommandBuffer, float splatScale, ref List<Vector4> vectors, bool withSH, ComputeShader bitonicComputeShader, float3 minScale, float3 maxScale, bool enableSH, Transform transform) {
		instanceId = id;
		center = centerPosition;
		bounds = new Bounds(centerPosition, size);
		// Each renderer gets its own copy of the distance shader, so its buffer and vector
		// bindings do not overwrite another renderer's; the sort shaders stay shared.
		distanceShader = UnityEngine.Object.Instantiate(distanceComputeShader);
		sortShader = sortComputeShader;
		dx11SortShader = dx11SortComputeShader;
		gpuSorter = new GpuSorter(sortShader);
		dx11Sorter = new Dx11Sorter(dx11SortShader);
		commandBuffer = sortCommandBuffer;
		customVectors = vectors;
		hasSH = withSH;
		buffersCreated = false;
		renderStatus = RenderStatus.None;
		scaleMin = minScale;
		scaleMax = maxScale;
		useSH = enableSH;
		modelTransform = transform;
		material = new Material(shader);
		renderParams = new RenderParams(material);
		renderParams.matProps = new MaterialPropertyBlock();
		deviceType = SystemInfo.graphicsDeviceType;
		if (bitonicComputeShader != null)
		{
			bitonicSorter = new BitonicSorter(bitonicComputeShader);
		}
		rawSplatData = null;
		shCoefficients = null;
		UpdateProjectionMatrix();
		Vector3 vector3b = new Vector3(0f, 0f, 0f);
		// Half-extent of about 2^31 on every axis keeps Unity's culling from ever dropping the
		// procedural draw.
		Vector3 vector3 = new Vector3(2.1474836E+09f, 2.1474836E+09f, 2.1474836E+09f);
		renderParams.worldBounds = new Bounds(vector3b, vector3);
		renderParams.matProps.SetVectorArray(ShaderPropertyIds.PropertyId08, customVectors);
		renderParams.matProps.SetVector(ShaderPropertyIds.PropertyId12, new Vector2(splatScale, splatScale));
		renderParams.matProps.SetMatrix(ShaderPropertyIds.PropertyId10, projectionMatrix);
		renderParams.matProps.SetMatrix(ShaderPropertyIds.PropertyId09, modelTransform.localToWorldMatrix);
		renderParams.matProps.SetVectorArray(ShaderPropertyIds.PropertyId40, Config.PaletteColors);
		// The clip box passed to the shader is the chunk bounds widened by Config.Epsilon on each
		// side.
		renderParams.matProps.SetVector(ShaderPropertyIds.PropertyId33, bounds.min - new Vector3(Config.Epsilon, Config.Epsilon, Config.Epsilon));
		renderParams.matProps.SetVector(ShaderPropertyIds.PropertyId34, bounds.max + new Vector3(Config.Epsilon, Config.Epsilon, Config.Epsilon));
		renderParams.matProps.SetFloat(ShaderPropertyIds.PropertyId16, 1f);
		isPlaceholder = false;
		if (GlobalParam.TargetPlatform == PlatformType.Quest || GlobalParam.TargetPlatform == PlatformType.AVP)
		{
			int eyeTextureWidth = XRSettings.eyeTextureWidth;
			int eyeTextureHeight = XRSettings.eyeTextureHeight;
			// Eye-texture size is used on XR targets, falling back to the main camera's pixel size
			// when XR reports 0.
			Vector4 value = new Vector4((eyeTextureWidth != 0) ? eyeTextureWidth : Camera.main.pixelWidth, (eyeTextureHeight != 0) ? eyeTextureHeight : Camera.main.pixelHeight, 0f, 0f);
			renderParams.matProps.SetVector(ShaderPropertyIds.PropertyId11, value);
		}
	}

	/// <summary>
	/// Linear scan over all splats that skips those behind the origin. A candidate replaces the
	/// best only if it is both closer to the origin and closer to the ray than the current best,
	/// whose starting values come from HitResult's constructor.
	/// </summary>
	internal unsafe HitResult FindNearestSplat(Ray ray) {
		HitResult result = new HitResult(_isHit: false);
		fixed (byte* bytePtr = rawSplatData)
		{
			float* ptr = (float*)bytePtr;
			for (int i = 0; i < splatCount; i++)
			{
				Vector3 position = new Vector3(ptr[i * 8], ptr[i * 8 + 1], ptr[i * 8 + 2]);
				Vector3 p = position - ray.origin;
				// Adding and then subtracting ray.origin cancels, so this is the normalized
				// direction scaled by Config.MaxPercent.
				Vector3 rayVector = ray.direction.normalized * Config.MaxPercent + ray.origin - ray.origin;
				if (!(Vector3.Dot(p, rayVector) < 0f))
				{
					Vector3 projected = Vector3.Project(p, rayVector);
					float magnitude = (p - projected).magnitude;
					float distToOrigin = Vector3.Distance(position, ray.origin);
					if (distToOrigin < result.dist2Origin && magnitude < result.distance)
					{
						result.isHit = true;
						result.distance = magnitude;
						result.hitPos = position;
						result.dist2Origin = distToOrigin;
					}
				}
			}
			return result;
		}
	}

	/// <summary>
	/// SH-free variant used by RenderSortedLocked. It writes the identity order 0..n-1 on the CPU
	/// so a draw before the first sort still shows every splat once.
	/// </summary>
	private void CreateBuffers() {
		sortIndicesBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, splatCount, 4){ name = "SortIndices" };
		sortDistanceBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, splatCount, 4){ name = "SortDistance" };
		splatDataBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Raw, splatCount, 32){ name = "splatData" };
		splatDataBuffer.SetData(rawSplatData);
		int[] array = new int[splatCount];
		for (int i = 0; i < splatCount; i++)
		{
			array[i] = i;
		}
		sortIndicesBuffer.SetData(array);
		distanceShader.SetBuffer(0, ShaderPropertyIds.PropertyId17, sortIndicesBuffer);
		distanceShader.SetBuffer(1, ShaderPropertyIds.PropertyId18, sortDistanceBuffer);
		distanceShader.SetBuffer(1, ShaderPropertyIds.PropertyId03, splatDataBuffer);
		distanceShader.SetBuffer(1, ShaderPropertyIds.PropertyId17, sortIndicesBuffer);
		distanceShader.SetInt(ShaderPropertyIds.PropertyId14, splatCount);
		renderParams.matProps.SetBuffer(ShaderPropertyIds.PropertyId01, sortIndicesBuffer);
		renderParams.matProps.SetBuffer(ShaderPropertyIds.PropertyId03, splatDataBuffer);
		renderParams.matProps.SetInt(ShaderPropertyIds.PropertyId14, splatCount - 1);
		GlobalParam.GraphicsMemoryUsage += splatCount * 32 / 1024 / 1024;
		buffersCreated = true;
		buffersReady = true;
	}

	/// <summary>
	/// Each call replaces the previous buffer. The 144-byte stride must match ProjectionParams'
	/// layout, and the texture goes on the material itself rather than the property block.
	/// </summary>
	internal void UploadTextureChunks(ref ProjectionParams[] chunks, ref Texture2DArray textureArray, int count) {
		projectionParamsBuffer?.Dispose();
		projectionParamsBuffer = null;
		material.SetTexture("_TexArray", textureArray);
		projectionParamsBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, count, 144);
		projectionParamsBuffer.SetData(chunks);
		renderParams.matProps.SetBuffer(ShaderPropertyIds.PropertyId31, projectionParamsBuffer);
		renderParams.matProps.SetInteger(ShaderPropertyIds.PropertyId32, count);
	}

	internal void SetGlobalAlpha(float value) {
		renderParams.matProps.SetFloat(ShaderPropertyIds.PropertyId16, value);
	}

	/// <summary>
	/// Main per-frame path, all under syncRoot. It builds buffers on first use, refreshes the order
	/// by the first applicable route, then draws with whatever order the index buffer now holds.
	/// </summary>
	internal void RenderSortedLocked(Vector3 cameraPosition, int renderQueue) {
		Vector3 _camPosL = cameraPosition;
		if (splatCount < 1)
		{
			return;
		}
		lock (syncRoot)
		{
			if (!buffersCreated)
			{
				CreateBuffers();
			}
			if ((GlobalParam.TargetPlatform == PlatformType.Velbebex || GlobalParam.TargetPlatform == PlatformType.Quest) && GlobalParam.IsAutoCleanupEnabled)
			{
				// GPU route: distances are computed, then GpuSorter sorts the index/distance pair.
				// Its support resources are disposed and reloaded for the current count on every
				// frame.
				commandBuffer?.Clear();
				distanceShader.SetVector(ShaderPropertyIds.PropertyId19, new Vector4(_camPosL.x, _camPosL.y, _camPosL.z, 0f));
				distanceShader.Dispatch(0, (splatCount + threadGroupSize - 1) / threadGroupSize, 1, 1);
				distanceShader.Dispatch(1, (splatCount + threadGroupSize - 1) / threadGroupSize, 1, 1);
				gpuSorterArgs.inputKeys = sortDistanceBuffer;
				gpuSorterArgs.inputValues = sortIndicesBuffer;
				gpuSorterArgs.count = (uint)splatCount;
				gpuSorterArgs.resources.Dispose();
				gpuSorterArgs.resources = GpuSorter.SupportResources.Load((uint)splatCount);
				gpuSorter.Dispatch(commandBuffer, gpuSorterArgs);
				Graphics.ExecuteCommandBuffer(commandBuffer);
			}
			else if (GlobalParam.IsDebugOverlayEnabled)
			{
				distanceShader.SetVector(ShaderPropertyIds.PropertyId19, new Vector4(_camPosL.x, _camPosL.y, _camPosL.z, 0f));
				distanceShader.Dispatch(0, (splatCount + threadGroupSize - 1) / threadGroupSize, 1, 1);
				distanceShader.Dispatch(1, (splatCount + threadGroupSize - 1) / threadGroupSize, 1, 1);
				// Writes the sorted order straight into sortIndicesBuffer, which is why
				// RenderUnsorted skips CPU uploads while this overlay flag is set.
				bitonicSorter.Load(sortIndicesBuffer, sortDistanceBuffer, ascend: false, -1);
				bitonicSorter.Dispatch();
			}
			else if (renderStatus == RenderStatus.None)
			{
				renderStatus = RenderStatus.DataProcessing;
				// _camPosL is a per-call copy, so the task sorts for this frame's camera; until it
				// finishes, frames keep drawing the previous order.
				Task.Run(delegate
				{
					try
					{
						if (dataReady && rawSplatData != null)
						{
							SortOnCpu(_camPosL);
						}
					}
					finally
					{
						// If SortOnCpu did not reach Sorted (no data yet, or it threw), the state
						// returns to None so a later frame can start another task.
						if (renderStatus == RenderStatus.DataProcessing)
						{
							renderStatus = RenderStatus.None;
						}
					}
				});
			}
			else if (renderStatus == RenderStatus.Sorted)
			{
				// Upload happens on a frame after the task ends, because GraphicsBuffer.SetData
				// has to run here on the render thread.
				sortIndicesBuffer.SetData(sortedIndices);
				renderStatus = RenderStatus.None;
			}
			renderParams.matProps.SetVector(ShaderPropertyIds.PropertyId19, new Vector4(_camPosL.x, _camPosL.y, _camPosL.z, 0f));
			lastSortTicks = DateTime.Now.Ticks / 10000000;
			renderParams.material.renderQueue = renderQueue;
			Graphics.RenderPrimitives(renderParams, MeshTopology.Triangles, 6, splatCount);
		}
	}

	/// <summary>
	/// ReleaseBuffers runs before splatCount is zeroed so its memory subtraction still sees the
	/// real count. Afterward every draw method returns early because splatCount &lt; 1.
	/// </summary>
	internal void DisposeGpuResources() {
		ReleaseBuffers();
		ReleaseData();
		sortIndicesBuffer?.Dispose();
		sortIndicesBuffer = null;
		sortDistanceBuffer?.Dispose();
		sortDistanceBuffer = null;
		splatDataBuffer?.Dispose();
		splatDataBuffer = null;
		splatSHBuffer?.Dispose();
		splatSHBuffer = null;
		commandBuffer?.Clear();
		gpuSorterArgs.resources.Dispose();
		bitonicSorter?.Dispose();
		if (splatPositions.IsCreated)
		{
			splatPositions.Dispose();
		}
		shapeParamsBuffer?.Dispose();
		shapeParamsBuffer = null;
		shapeInstanceBuffer?.Dispose();
		shapeInstanceBuffer = null;
		projectionParamsBuffer?.Dispose();
		projectionParamsBuffer = null;
		colorShapeParamsBuffer?.Dispose();
		colorShapeParamsBuffer = null;
		colorShapeInstanceBuffer?.Dispose();
		colorShapeInstanceBuffer = null;
		colorProjectionParamsBuffer?.Dispose();
		colorProjectionParamsBuffer = null;
		sortedIndices = null;
		sortKeys = null;
		material = null;
		dataReady = false;
		buffersReady = false;
		splatCount = 0;
	}

	/// <summary>
	/// Writes to the material, not the property block; each renderer owns its Material, so this
	/// stays per renderer.
	/// </summary>
	internal void SetDepthMode(bool enabled) {
		if (enabled)
		{
			renderParams.material.SetInt(ShaderPropertyIds.PropertyId23, 1);
			renderParams.material.SetInt(ShaderPropertyIds.PropertyId24, 8);
		}
		else
		{
			renderParams.material.SetInt(ShaderPropertyIds.PropertyId23, 0);
			renderParams.material.SetInt(ShaderPropertyIds.PropertyId24, 4);
		}
	}

	/// <summary>
	/// Drops only the CPU copies; GPU buffers stay alive and drawing continues from them. The flag
	/// is checked before taking the lock.
	/// </summary>
	internal void ReleaseData() {
		if (dataReady)
		{
			lock (syncRoot)
			{
				dataReady = false;
				rawSplatData = null;
				shCoefficients = null;
				sortKeys = null;
				sortedIndices = null;
				lastSortTicks = 0L;
			}
		}
	}

	internal void UploadColorTextureChunks(ref ProjectionParams[] chunks, ref Texture2DArray textureArray, int count) {
		colorProjectionParamsBuffer?.Dispose();
		colorProjectionParamsBuffer = null;
		material.SetTexture("_CTexArray", textureArray);
		colorProjectionParamsBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, count, 144);
		colorProjectionParamsBuffer.SetData(chunks);
		renderParams.matProps.SetBuffer(ShaderPropertyIds.PropertyId27, colorProjectionParamsBuffer);
		renderParams.matProps.SetInteger(ShaderPropertyIds.PropertyId28, count);
	}

	internal void SetGlobalScale(float value) {
		renderParams.matProps.SetFloat(ShaderPropertyIds.PropertyId16, value);
	}

	/// <summary>
	/// Does not set splatCount; callers must keep it consistent with the array before the next draw
	/// or pick.
	/// </summary>
	internal void SetSplatData(ref byte[] splatData) {
		lock (syncRoot)
		{
			rawSplatData = splatData;
			dataReady = true;
		}
	}

	/// <summary>
	/// The memory estimate subtracted is chosen by whether an SH buffer existed, mirroring the
	/// addition in the matching create method.
	/// </summary>
	internal void ReleaseBuffers() {
		if (buffersReady)
		{
			lock (syncRoot)
			{
				buffersReady = false;
				buffersCreated = false;
				bool releasedSH = splatSHBuffer != null;
				sortIndicesBuffer?.Dispose();
				sortIndicesBuffer = null;
				sortDistanceBuffer?.Dispose();
				sortDistanceBuffer = null;
				splatDataBuffer?.Dispose();
				splatDataBuffer = null;
				splatSHBuffer?.Dispose();
				splatSHBuffer = null;
				lastSortTicks = 0L;
				if (releasedSH)
				{
					GlobalParam.GraphicsMemoryUsage -= splatCount * (32 + Config.TileSize) / 1024 / 1024;
				}
				else
				{
					GlobalParam.GraphicsMemoryUsage -= splatCount * 32 / 1024 / 1024;
				}
			}
		}
	}

	internal Vector3[] GetAxisVectors() {
		Vector3[] array = new Vector3[3];
		array[0] = new Vector3(1f, 0f, 0f);
		array[1] = new Vector3(0f, 1f, 0f);
		array[2] = new Vector3(0f, 0f, 1f);
		return array;
	}

	internal void SetSplatDataPair(ref byte[] splatData, ref byte[] shData) {
		lock (syncRoot)
		{
			rawSplatData = splatData;
			shCoefficients = shData;
			dataReady = true;
		}
	}

	internal void SetClipRange(float min, float max) {
		renderParams.matProps.SetFloat(ShaderPropertyIds.PropertyId38, min);
		renderParams.matProps.SetFloat(ShaderPropertyIds.PropertyId39, max);
	}

	internal void UploadChunkBuffer(ref ShapeInstance[] items, int count) {
		shapeInstanceBuffer?.Dispose();
		shapeInstanceBuffer = null;
		shapeInstanceBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, count, 80);
		shapeInstanceBuffer.SetData(items);
		renderParams.matProps.SetBuffer(ShaderPropertyIds.PropertyId30, shapeInstanceBuffer);
	}

	/// <summary>
	/// Light placeholder with bounds only: no material, shaders or property block. It must not
	/// reach any method that uses renderParams without the isPlaceholder check.
	/// </summary>
	internal SplatRenderer(uint id, Vector3 centerPosition, Vector3 size, float3 minScale, float3 maxScale) {
		instanceId = id;
		center = centerPosition;
		bounds = new Bounds(centerPosition, size);
		scaleMin = minScale;
		scaleMax = maxScale;
		isPlaceholder = true;
		rawSplatData = null;
		shCoefficients = null;
	}

	/// <summary>
	/// If buffers are not ready, the full sort path runs once to create them; later calls just
	/// redraw with the previous order under the given matrix.
	/// </summary>
	internal void RenderUnsortedWithMatrix(Vector3 cameraPosition, Matrix4x4 matrix, int renderQueue) {
		if (splatCount < 1)
		{
			return;
		}
		if (!buffersReady)
		{
			SortAndRenderWithMatrix(cameraPosition, matrix, renderQueue);
			return;
		}
		renderParams.matProps.SetVector(ShaderPropertyIds.PropertyId19, new Vector4(cameraPosition.x, cameraPosition.y, cameraPosition.z, 0f));
		lock (syncRoot)
		{
			renderParams.material.renderQueue = renderQueue;
			lastSortTicks = DateTime.Now.Ticks / 10000000;
			renderParams.matProps.SetMatrix(ShaderPropertyIds.PropertyId35, matrix);
			Graphics.RenderPrimitives(renderParams, MeshTopology.Triangles, 6, splatCount);
		}
	}

	internal void SetPrimaryTexture(Texture2D texture) {
		renderParams.matProps.SetTexture(ShaderPropertyIds.PropertyId15, texture);
	}

	internal void SetSplatDataPairAndReady(ref byte[] splatData, ref byte[] shData) {
		lock (syncRoot)
		{
			rawSplatData = splatData;
			shCoefficients = shData;
			dataReady = true;
		}
	}

	/// <summary>
	/// Two passes. The first keeps splats in front of the origin whose distance from the ray is
	/// under Config.MinWeight, and the second runs the Gaussian test on each of them. List order
	/// from Parallel.For varies, which is why hits are sorted by distance afterward.
	/// </summary>
	internal unsafe HitResult CollectHitSplats(Ray ray) {
		Ray pickRay = ray;
		HitResult result = new HitResult(_isHit: false);
		List<(float, Vector3)> _hitInfos = new List<(float, Vector3)>();
		float rMax = Config.MinWeight;
		List<(int, Vector3)> _splats = new List<(int, Vector3)>(100);
		fixed (byte* bytePtr = rawSplatData)
		{
			float* dataPtr = (float*)bytePtr;
			object _lockObj = new object();
			Parallel.For(0, splatCount, delegate(int i)
			{
				Vector3 position = new Vector3(dataPtr[i * 8], dataPtr[i * 8 + 1], dataPtr[i * 8 + 2]);
				Vector3 p = position - pickRay.origin;
				if (Vector3.Dot(p.normalized, pickRay.direction) > 0f && (Vector3.Project(p, pickRay.direction) - p).magnitude < rMax)
				{
					lock (_lockObj)
					{
						_splats.Add((i, position));
					}
				}
			});
			if (_splats.Count > 0)
			{
				Parallel.For(0, _splats.Count, delegate(int index)
				{
					int splatIndex = _splats[index].Item1;
					Vector3 splatPos = _splats[index].Item2;
					Vector3 scale = Vector3.zero;
					// 16-bit scale fields map linearly into [scaleMin, scaleMax], e.g. 32768 /
					// 65535 ≈ 0.5 lands near the midpoint.
					scale.x = Mathf.Lerp(scaleMin.x, scaleMax.x, BitConverter.ToUInt16(rawSplatData, splatIndex * 32 + 16) / 65535f);
					scale.y = Mathf.Lerp(scaleMin.y, scaleMax.y, BitConverter.ToUInt16(rawSplatData, splatIndex * 32 + 18) / 65535f);
					scale.z = Mathf.Lerp(scaleMin.z, scaleMax.z, BitConverter.ToUInt16(rawSplatData, splatIndex * 32 + 20) / 65535f);
					byte opacity = rawSplatData[splatIndex * 32 + 12 + 3];
					uint rotation = BitConverter.ToUInt32(rawSplatData, splatIndex * 32 + 22);
					if (TryIntersectSplat(pickRay, splatPos, scale, opacity, rotation, out var hitPos, out var hitAlpha))
					{
						lock (_hitInfos)
						{
							_hitInfos.Add((hitAlpha, hitPos));
						}
					}
				});
			}
		}
		if (_hitInfos.Count > 0)
		{
			result.isHit = true;
			float accumulatedAlpha = 0f;
			float averageAlpha = _hitInfos.Sum(((float, Vector3) p) => p.Item1) / (float)_hitInfos.Count;
			_hitInfos = _hitInfos.OrderBy(((float, Vector3) p) => Vector3.Distance(pickRay.origin, p.Item2)).ToList();
			// With fewer than 5 hits the nearest wins. Otherwise hits are walked outward, summing
			// alpha until it reaches 80% of the mean; e.g. alphas 0.2, 0.1, 0.3, 0.4, 0.5 give
			// mean 0.3 and threshold 0.24, so the walk stops at the second hit.
			if (_hitInfos.Count < 5)
			{
				result.hitAlpha = _hitInfos[0].Item1;
				result.hitPos = _hitInfos[0].Item2;
			}
			else
			{
				foreach (var hitInfo in _hitInfos)
				{
					accumulatedAlpha += hitInfo.Item1;
					result.hitPos = hitInfo.Item2;
					result.hitAlpha = hitInfo.Item1;
					if (accumulatedAlpha >= averageAlpha * 0.8f)
					{
						break;
					}
				}
			}
			result.dist2Origin = Vector3.Distance(pickRay.origin, result.hitPos);
		}
		return result;
	}

	/// <summary>
	/// Draws without starting a sort. It falls back to RenderSortedLocked until buffers exist, and
	/// otherwise only uploads a finished CPU sort if one is waiting.
	/// </summary>
	internal void RenderUnsorted(Vector3 cameraPosition, int renderQueue) {
		if (splatCount < 1)
		{
			return;
		}
		if (!buffersReady)
		{
			RenderSortedLocked(cameraPosition, renderQueue);
			return;
		}
		if (!GlobalParam.IsDebugOverlayEnabled && renderStatus == RenderStatus.Sorted)
		{
			sortIndicesBuffer.SetData(sortedIndices);
			renderStatus = RenderStatus.None;
		}
		renderParams.matProps.SetVector(ShaderPropertyIds.PropertyId19, new Vector4(cameraPosition.x, cameraPosition.y, cameraPosition.z, 0f));
		lock (syncRoot)
		{
			renderParams.material.renderQueue = renderQueue;
			lastSortTicks = DateTime.Now.Ticks / 10000000;
			Graphics.RenderPrimitives(renderParams, MeshTopology.Triangles, 6, splatCount);
		}
	}

	/// <summary>
	/// The texture is bound only when textureCount &gt; 0; the 160-byte stride must match
	/// ShapeParams' layout.
	/// </summary>
	internal void UploadTextureChunks(ref ShapeParams[] items, int count, ref Texture2DArray textureArray, int textureCount) {
		shapeParamsBuffer?.Dispose();
		shapeParamsBuffer = null;
		if (textureCount > 0)
		{
			material.SetTexture("_TexArray", textureArray);
		}
		shapeParamsBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, count, 160);
		shapeParamsBuffer.SetData(items);
		renderParams.matProps.SetBuffer(ShaderPropertyIds.PropertyId29, shapeParamsBuffer);
	}

	internal void SetGlobalSize(float value) {
		renderParams.matProps.SetFloat(ShaderPropertyIds.PropertyId16, value);
	}

	internal void SyncLocalToWorld() {
		renderParams.matProps.SetMatrix(ShaderPropertyIds.PropertyId09, modelTransform.localToWorldMatrix);
	}

	internal void SetAnchor(Vector3 position) {
		renderParams.matProps.SetVector(ShaderPropertyIds.PropertyId37, position);
	}

	/// <summary>
	/// Sorts on the GPU by device type under syncRoot. Dx11Sorter gets the count rounded up to a
	/// power of two, e.g. 3000 becomes 4096. Other device types skip sorting and draw the existing
	/// order.
	/// </summary>
	internal void SortAndRenderWithMatrix(Vector3 cameraPosition, Matrix4x4 matrix, int renderQueue) {
		if (splatCount < 1)
		{
			return;
		}
		lock (syncRoot)
		{
			if (!buffersCreated)
			{
				CreateBuffersWithSH();
			}
			lastSortTicks = DateTime.Now.Ticks / 10000000;
			commandBuffer?.Clear();
			distanceShader.SetVector(ShaderPropertyIds.PropertyId19, new Vector4(cameraPosition.x, cameraPosition.y, cameraPosition.z, 0f));
			distanceShader.Dispatch(0, (splatCount + threadGroupSize - 1) / threadGroupSize, 1, 1);
			distanceShader.Dispatch(1, (splatCount + threadGroupSize - 1) / threadGroupSize, 1, 1);
			switch (deviceType)
			{
				case GraphicsDeviceType.Metal:
				case GraphicsDeviceType.Direct3D12:
				case GraphicsDeviceType.Vulkan:
					gpuSorterArgs.inputKeys = sortDistanceBuffer;
					gpuSorterArgs.inputValues = sortIndicesBuffer;
					gpuSorterArgs.count = (uint)splatCount;
					gpuSorterArgs.resources.Dispose();
					gpuSorterArgs.resources = GpuSorter.SupportResources.Load((uint)splatCount);
					gpuSorter.Dispatch(commandBuffer, gpuSorterArgs);
					Graphics.ExecuteCommandBuffer(commandBuffer);
					break;
				case GraphicsDeviceType.Direct3D11:
					dx11SorterArgs.keys = sortDistanceBuffer;
					dx11SorterArgs.values = sortIndicesBuffer;
					dx11SorterArgs.count = (uint)Mathf.NextPowerOfTwo(splatCount);
					dx11Sorter.Dispatch(commandBuffer, dx11SorterArgs);
					Graphics.ExecuteCommandBuffer(commandBuffer);
					break;
			}
			renderParams.matProps.SetMatrix(ShaderPropertyIds.PropertyId35, matrix);
			renderParams.matProps.SetVector(ShaderPropertyIds.PropertyId19, new Vector4(cameraPosition.x, cameraPosition.y, cameraPosition.z, 0f));
			renderParams.material.renderQueue = renderQueue;
			Graphics.RenderPrimitives(renderParams, MeshTopology.Triangles, 6, splatCount);
		}
	}

	internal void SetClipRangeAlt(float min, float max) {
		renderParams.matProps.SetFloat(ShaderPropertyIds.PropertyId38, min);
		renderParams.matProps.SetFloat(ShaderPropertyIds.PropertyId39, max);
	}

	internal void UploadMetaChunks(ref ShapeInstance[] items, int count) {
		colorShapeInstanceBuffer?.Dispose();
		colorShapeInstanceBuffer = null;
		colorShapeInstanceBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, count, 80);
		colorShapeInstanceBuffer.SetData(items);
		renderParams.matProps.SetBuffer(ShaderPropertyIds.PropertyId26, colorShapeInstanceBuffer);
	}

	/// <summary>
	/// The inside/outside choice travels as a sign, +1 or -1, in a float property.
	/// </summary>
	internal void SetSplatRange(Vector3 rangeMin, Vector3 rangeMax, bool inside) {
		renderParams.matProps.SetVector(ShaderPropertyIds.PropertyId20, rangeMin);
		renderParams.matProps.SetVector(ShaderPropertyIds.PropertyId21, rangeMax);
		renderParams.matProps.SetFloat(ShaderPropertyIds.PropertyId22, inside ? 1f : (-1f));
	}

	/// <summary>
	/// Corner index bits select max on each axis: bit 0 is y, bit 1 is z, bit 2 is x, so index 0 is
	/// bounds.min and index 7 is bounds.max.
	/// </summary>
	internal Vector3[] GetBoundsCorners() {
		Vector3[] array = new Vector3[8];
		array[0] = new Vector3(bounds.min.x, bounds.min.y, bounds.min.z);
		array[1] = new Vector3(bounds.min.x, bounds.min.y + bounds.size.y, bounds.min.z);
		array[2] = new Vector3(bounds.min.x, bounds.min.y, bounds.min.z + bounds.size.z);
		array[3] = new Vector3(bounds.min.x, bounds.min.y + bounds.size.y, bounds.min.z + bounds.size.z);
		array[4] = new Vector3(bounds.min.x + bounds.size.x, bounds.min.y, bounds.min.z);
		array[5] = new Vector3(bounds.min.x + bounds.size.x, bounds.min.y + bounds.size.y, bounds.min.z);
		array[6] = new Vector3(bounds.min.x + bounds.size.x, bounds.min.y, bounds.min.z + bounds.size.z);
		array[7] = new Vector3(bounds.max.x, bounds.max.y, bounds.max.z);
		return array;
	}

	internal void ApplyPrimaryTexture(Texture2D texture) {
		renderParams.matProps.SetTexture(ShaderPropertyIds.PropertyId15, texture);
	}

	internal void UploadAuxChunksWithTexture(ref ShapeParams[] items, int count, ref Texture2DArray textureArray, int textureCount) {
		colorShapeParamsBuffer?.Dispose();
		colorShapeParamsBuffer = null;
		if (textureCount > 0)
		{
			material.SetTexture("_CTexArray", textureArray);
		}
		colorShapeParamsBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, count, 160);
		colorShapeParamsBuffer.SetData(items);
		renderParams.matProps.SetBuffer(ShaderPropertyIds.PropertyId25, colorShapeParamsBuffer);
	}

	/// <summary>
	/// Smallest-three decoding. Three 10-bit fields map from [0,1] to [-1/√2, 1/√2], e.g. 0 becomes
	/// -0.7071 and 511 becomes about -0.0007. The top 2 bits name which of x, y, z or w was
	/// dropped, and that component is rebuilt as sqrt(1 - |xyz|²), clamped against rounding.
	/// </summary>
	private static Quaternion DecodeRotation(uint encoded) {
		Vector4 packed = new Vector4((encoded & 1023u) / 1023f, (encoded >> 10 & 1023u) / 1023f, (encoded >> 20 & 1023u) / 1023f, (encoded >> 30 & 3u) / 3f);
		int largest = Mathf.RoundToInt(packed.w * 3f);
		float x = packed.x * Mathf.Sqrt(2f) - 1f / Mathf.Sqrt(2f);
		float y = packed.y * Mathf.Sqrt(2f) - 1f / Mathf.Sqrt(2f);
		float z = packed.z * Mathf.Sqrt(2f) - 1f / Mathf.Sqrt(2f);
		Vector3 smallest = new Vector3(x, y, z);
		float w = Mathf.Sqrt(1f - Mathf.Clamp01(Vector3.Dot(smallest, smallest)));
		if (largest == 0)
		{
			return new Quaternion(w, x, y, z);
		}
		if (largest == 1)
		{
			return new Quaternion(x, w, y, z);
		}
		if (largest == 2)
		{
			return new Quaternion(x, y, w, z);
		}
		return new Quaternion(x, y, z, w);
	}
}
