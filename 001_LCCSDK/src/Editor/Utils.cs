/*
 * Editor-side static helpers for a Gaussian-splat style tool. They evaluate selection by walking
 * an ordered list of edits: unit box and sphere signed distance fields, or 1024×1024 screen masks
 * sampled through view and projection matrices. Each edit updates one signed running result. They
 * also run geometry tests (ray–triangle, separating-axis box overlap, box against planes,
 * point-to-box distance), unpack bit-packed colours and quaternions, and export splats to a binary
 * little-endian PLY file. BuildPlyHeader and WriteSplatFile choose the optional
 * spherical-harmonics block with the same condition, so each record's size matches its header.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Unity.Mathematics;
using UnityEngine;

namespace RensaVia
{
    public partial class Utils
    {
        private const int BlockCount = 8;
        /// <summary>
        /// Zero-order spherical-harmonic basis constant, 1/(2√π); ToShDcColor divides by it to turn
        /// a colour in [0,1] into a DC coefficient.
        /// </summary>
        private const float ShC0 = 0.2820948f;

        /// <summary>
        /// Distance from point to the nearest point of the box; ClosestPoint returns the point
        /// itself when it lies inside, so any inside point gives 0 rather than a negative depth.
        /// </summary>
        internal static float DistanceToBoundsSurface(Bounds bounds, Vector3 point)
        {
            return Vector3.Distance(bounds.ClosestPoint(point), point);
        }

        /// <summary>
        /// Walks edits in order and returns a signed value starting from 1, whose sign carries the
        /// state. 3D entries test localPoint against a unit box (Shape 0) or unit sphere placed by
        /// ModelView; other entries project worldPoint into a 1024×1024 mask. A negative result
        /// only comes from a covering add shape (its depth) or a dark mask pixel (-1); erase and
        /// bright mask pixels turn it positive again.
        /// </summary>
        internal static float EvaluateEditsMasked(float4 localPoint, float4 worldPoint, EditRequest[] edits)
        {
            int count = edits.Length;
            float result = 1;
            float distance;
            float sample;
            float4 clipPos;
            int pixelX, pixelY, pixelIndex;
            float limit;
            for (int i = 0; i < count; i++)
            {

                // A clip entry is a checkpoint: if the result is already negative the walk stops
                // here and later edits are ignored; otherwise the entry does nothing.
                if (edits[i].Mode == SelectMode.clip)
                {
                    if (result < 0f)
                    {
                        return result;
                    }

                    continue;
                }

                if (edits[i].Mode == SelectMode.invert)
                {

                    // Invert negates whatever the earlier edits produced, e.g. 1 becomes -1 and a
                    // depth of -0.2 becomes 0.2.
                    result = -result;

                }
                else
                {

                    if (edits[i].Kind == EditType.Edit3D)
                    {


                        if (edits[i].Shape == 0)
                        {
                            // Both distance functions are negative inside, zero on the surface and
                            // positive outside, measured in the shape's unit space after the
                            // ModelView transform.
                            distance = (float)BoxSdfUnit(localPoint, edits[i].ModelView);
                        }
                        else
                        {
                            distance = (float)SphereSdf(localPoint, edits[i].ModelView);
                        }

                        if (edits[i].Operation == OperationMode.erase)
                        {
                            // Erase only acts where the shape covers the point and the result is
                            // currently negative; a positive result is left as is, so erasing
                            // never makes a point negative.
                            if (distance < 0f && result < 0f)
                            {
                                result = -result;
                            }
                        }
                        else
                        {
                            if (distance < 0f)
                            {
                                // Add stores the negative depth itself, replacing any earlier
                                // value; points outside the shape leave the result untouched.
                                result = distance;
                            }
                        }


                    }
                    else
                    {
                        // Points with positive view-space z are skipped, which for a camera
                        // looking down -z are those behind it, before any projection is done.
                        clipPos = math.mul(edits[i].ModelView, worldPoint);

                        if (clipPos.z > 0)
                        {
                            continue;
                        }
                        clipPos = math.mul(edits[i].ModelViewProjection, worldPoint);

                        // Clip-space bound check against ±w with 0.1% slack, so points right on
                        // the frustum edge still sample the outer pixels; the clamps below keep
                        // them in range.
                        limit = 1.001f * clipPos.w;
                        if (clipPos.z < -limit || clipPos.z > limit || clipPos.x < -limit || clipPos.x > limit || clipPos.y < -limit || clipPos.y > limit)
                        {
                            continue;
                        }
                        clipPos /= clipPos.w;

                        // NDC in [-1,1] maps to pixels 0..1023 through (x+1)*512, e.g. x=0 gives
                        // 512 and x=1 gives 1024, clamped to 1023.
                        pixelX = Mathf.Clamp(Mathf.FloorToInt((clipPos.x + 1) * 512), 0, 1023);
                        pixelY = Mathf.Clamp(Mathf.FloorToInt((clipPos.y + 1) * 512), 0, 1023);


                        // Rows are flipped so row 0 is the top of the mask: y=0.5 gives pixelY
                        // 768, row 255, and with x=0 the index 255*1024+512 = 261632. Data must
                        // hold at least 1024*1024 values.
                        pixelIndex = (1023 - pixelY) * 1024 + pixelX;
                        sample = edits[i].Data[pixelIndex];
                        // Mask thresholds: values below 10 force -1, values strictly between 170
                        // and 220 force 1, and anything else leaves the result unchanged.
                        if (sample < 10f)
                        {
                            result = -1;
                        }
                        else if (sample > 170 && sample < 220)
                        {
                            result = 1;
                        }
                    }


                }


            }
            return result;
        }

        /// <summary>
        /// Inverse of the logistic sigmoid, log(v/(1-v)), expecting v in (0,1): 0.5 gives 0, 0.75
        /// gives about 1.0986, 0 gives -infinity and 1 gives +infinity.
        /// </summary>
        internal static float LogitTransform(float value)
        {
            return -math.log((1 - value) / value);
        }

        /// <summary>
        /// Splits the inclusive range 6..total-1 into four contiguous parts and returns part index
        /// as inclusive (start, end), the first remaining%4 parts one longer. For total 20: 14
        /// items, base size 3, extra 2, giving (6,9), (10,13), (14,16), (17,19). An index outside
        /// 0..3 returns (0,0). With fewer than four items some parts have end below start, e.g.
        /// total 8, index 2 gives (8,7).
        /// </summary>
        internal static (int, int) ComputeSplitRange(int total, int index)
        {
            int remaining = total - 6;
            int partSize = remaining / 4;
            int extra = remaining % 4;
            int start = 6;
            for (int i = 0; i < 4; i++)
            {
                int end = start + partSize - 1;
                if (i < extra)
                {
                    end++;
                }
                if (i == index)
                {

                    return (start, end);
                }
                start = end + 1;

            }
            return (0, 0);
        }

        /// <summary>
        /// Unpacks an 11-10-11 bit layout: bits 0-10 to x, 11-20 to y and 21-31 to z, each divided
        /// by its maximum so all lie in [0,1]; 0x7FF alone gives (1,0,0).
        /// </summary>
        internal static float3 UnpackColorBitsD(uint packed)
        {
            return new float3(packed & 0x7ffU, packed >> 11 & 0x3ffU, packed >> 21 & 0x7ffU) / new float3(2047, 1023, 2047);
        }

        /// <summary>
        /// Gives the same value as DistanceToBoundsSurface and DistanceToBoundsFace: 0 for any
        /// point inside or on the box.
        /// </summary>
        internal static float DistanceToBoundsClosest(Bounds bounds, Vector3 point)
        {
            return Vector3.Distance(bounds.ClosestPoint(point), point);
        }

        /// <summary>
        /// Builds the ASCII header of a binary little-endian PLY file with count vertices, metadata
        /// comments and float properties. Metadata below version 3 has no source, offsets, EPSG,
        /// shift or scale, so placeholders (None, 0, 1) are written and only the bounds are real.
        /// Each vertex has 17 floats, position, normal, three DC terms, opacity, three scales and
        /// four rotation terms, plus 45 f_rest terms when the SH condition holds, 62 in all.
        /// </summary>
        private static StringBuilder BuildPlyHeader(long count, NodeManager node, Bounds3 bounds)
        {
            var header = new StringBuilder();
            header.Append($"ply\n");
            header.Append($"format binary_little_endian 1.0\n");
            header.Append($"element vertex {count}\n");
            if (node.PrimaryMeta.fversion < 3f)
            {

                header.Append($"comment source None\n");
                header.Append($"comment dataType None\n");
                // Numbers go through the invariant culture so the decimal separator is a dot
                // whatever the editor's locale.
                header.Append($"comment minx {bounds.Min.x.ToString(CultureInfo.InvariantCulture)}\n");
                header.Append($"comment miny {bounds.Min.y.ToString(CultureInfo.InvariantCulture)}\n");
                header.Append($"comment minz {bounds.Min.z.ToString(CultureInfo.InvariantCulture)}\n");
                header.Append($"comment maxx {bounds.Max.x.ToString(CultureInfo.InvariantCulture)}\n");
                header.Append($"comment maxy {bounds.Max.y.ToString(CultureInfo.InvariantCulture)}\n");
                header.Append($"comment maxz {bounds.Max.z.ToString(CultureInfo.InvariantCulture)}\n");
                header.Append($"comment offsetx 0\n");
                header.Append($"comment offsety 0\n");
                header.Append($"comment offsetz 0\n");
                header.Append($"comment epsg 0\n");
                header.Append($"comment shiftx 0\n");
                header.Append($"comment shifty 0\n");
                header.Append($"comment shiftz 0\n");
                header.Append($"comment scalex 1\n");
                header.Append($"comment scaley 1\n");
                header.Append($"comment scalez 1\n");
            }
            else
            {
                header.Append($"comment source {node.PrimaryMeta.source}\n");
                header.Append($"comment dataType {node.PrimaryMeta.dataType}\n");
                header.Append($"comment minx {bounds.Min.x.ToString(CultureInfo.InvariantCulture)}\n");
                header.Append($"comment miny {bounds.Min.y.ToString(CultureInfo.InvariantCulture)}\n");
                header.Append($"comment minz {bounds.Min.z.ToString(CultureInfo.InvariantCulture)}\n");
                header.Append($"comment maxx {bounds.Max.x.ToString(CultureInfo.InvariantCulture)}\n");
                header.Append($"comment maxy {bounds.Max.y.ToString(CultureInfo.InvariantCulture)}\n");
                header.Append($"comment maxz {bounds.Max.z.ToString(CultureInfo.InvariantCulture)}\n");
                header.Append($"comment offsetx {node.PrimaryMeta.offset[0].ToString(CultureInfo.InvariantCulture)}\n");
                header.Append($"comment offsety {node.PrimaryMeta.offset[1].ToString(CultureInfo.InvariantCulture)}\n");
                header.Append($"comment offsetz {node.PrimaryMeta.offset[2].ToString(CultureInfo.InvariantCulture)}\n");
                header.Append($"comment epsg {node.PrimaryMeta.epsg}\n");
                header.Append($"comment shiftx {node.PrimaryMeta.shift[0].ToString(CultureInfo.InvariantCulture)}\n");
                header.Append($"comment shifty {node.PrimaryMeta.shift[1].ToString(CultureInfo.InvariantCulture)}\n");
                header.Append($"comment shiftz {node.PrimaryMeta.shift[2].ToString(CultureInfo.InvariantCulture)}\n");
                header.Append($"comment scalex {node.PrimaryMeta.scale[0].ToString(CultureInfo.InvariantCulture)}\n");
                header.Append($"comment scaley {node.PrimaryMeta.scale[1].ToString(CultureInfo.InvariantCulture)}\n");
                header.Append($"comment scalez {node.PrimaryMeta.scale[2].ToString(CultureInfo.InvariantCulture)}\n");
            }
            // Property order fixes the byte layout every record must follow; WriteSplatFile copies
            // serialized records in this order without checking it.
            header.Append($"property float x\n");
            header.Append($"property float y\n");
            header.Append($"property float z\n");
            header.Append($"property float nx\n");
            header.Append($"property float ny\n");
            header.Append($"property float nz\n");
            header.Append($"property float f_dc_0\n");
            header.Append($"property float f_dc_1\n");
            header.Append($"property float f_dc_2\n");
            // The SH block is written for any version up to 3.1, and above that only when
            // ShEnabled is set; WriteSplatFile repeats this exact condition to pick its record
            // size.
            if (node.PrimaryMeta.fversion <= 3.1f || (node.PrimaryMeta.fversion > 3f && node.ShEnabled))
            {
                header.Append($"property float f_rest_0\n");
                header.Append($"property float f_rest_1\n");
                header.Append($"property float f_rest_2\n");
                header.Append($"property float f_rest_3\n");
                header.Append($"property float f_rest_4\n");
                header.Append($"property float f_rest_5\n");
                header.Append($"property float f_rest_6\n");
                header.Append($"property float f_rest_7\n");
                header.Append($"property float f_rest_8\n");
                header.Append($"property float f_rest_9\n");
                header.Append($"property float f_rest_10\n");
                header.Append($"property float f_rest_11\n");
                header.Append($"property float f_rest_12\n");
                header.Append($"property float f_rest_13\n");
                header.Append($"property float f_rest_14\n");
                header.Append($"property float f_rest_15\n");
                header.Append($"property float f_rest_16\n");
                header.Append($"property float f_rest_17\n");
                header.Append($"property float f_rest_18\n");
                header.Append($"property float f_rest_19\n");
                header.Append($"property float f_rest_20\n");
                header.Append($"property float f_rest_21\n");
                header.Append($"property float f_rest_22\n");
                header.Append($"property float f_rest_23\n");
                header.Append($"property float f_rest_24\n");
                header.Append($"property float f_rest_25\n");
                header.Append($"property float f_rest_26\n");
                header.Append($"property float f_rest_27\n");
                header.Append($"property float f_rest_28\n");
                header.Append($"property float f_rest_29\n");
                header.Append($"property float f_rest_30\n");
                header.Append($"property float f_rest_31\n");
                header.Append($"property float f_rest_32\n");
                header.Append($"property float f_rest_33\n");
                header.Append($"property float f_rest_34\n");
                header.Append($"property float f_rest_35\n");
                header.Append($"property float f_rest_36\n");
                header.Append($"property float f_rest_37\n");
                header.Append($"property float f_rest_38\n");
                header.Append($"property float f_rest_39\n");
                header.Append($"property float f_rest_40\n");
                header.Append($"property float f_rest_41\n");
                header.Append($"property float f_rest_42\n");
                header.Append($"property float f_rest_43\n");
                header.Append($"property float f_rest_44\n");
            }
            header.Append($"property float opacity\n");
            header.Append($"property float scale_0\n");
            header.Append($"property float scale_1\n");
            header.Append($"property float scale_2\n");
            header.Append($"property float rot_0\n");
            header.Append($"property float rot_1\n");
            header.Append($"property float rot_2\n");
            header.Append($"property float rot_3\n");
            header.Append($"end_header\n");
            return header;
        }

        /// <summary>
        /// Inverse of colour = 0.5 + ShC0*dc, per channel: 0.5 gives 0 and 1 gives about 1.7725.
        /// </summary>
        internal static float3 ToShDcColor(float3 value)
        {
            return (value - 0.5f) / ShC0;
        }

        /// <summary>
        /// Writes the header and then every splat as a fixed-size binary record, creating or
        /// overwriting the file at path. Any exception, from a missing directory to a record
        /// shorter than the chosen size, is swallowed and reported as false. On success the list is
        /// cleared and the caller's variable set to null through ref, so callers must not use it
        /// afterwards.
        /// </summary>
        internal static bool WriteSplatFile(ref LinkedList<PoseData> splats, Bounds3 bounds, string path, NodeManager node)
        {
            try
            {
                // The vertex count in the header is taken before writing, so the list must not
                // change while records are written.
                StringBuilder header = BuildPlyHeader(splats.Count, node, bounds);
                using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write))
                {
                    using (BinaryWriter writer = new BinaryWriter(stream))
                    {
                        // Header goes out as ASCII bytes; the binary records follow directly after
                        // its final newline.
                        writer.Write(Encoding.ASCII.GetBytes(header.ToString()));

                        // Collect bytes and write them in one go
                        int buffer;
                        bool withSh;
                        if (node.PrimaryMeta.fversion <= 3.1f || (node.PrimaryMeta.fversion > 3f && node.ShEnabled))
                        {
                            withSh = true;
                            // Record sizes match the header: 62 floats * 4 = 248 bytes with SH, 17
                            // floats * 4 = 68 without.
                            buffer = 248;
                        }
                        else
                        {
                            withSh = false;
                            buffer = 68;
                        }

                        // Batches 100000 records per write, 24,800,000 bytes with SH or 6,800,000
                        // without; since the buffer is an exact multiple of the record size, the
                        // index lands on bufferSize exactly and never overruns.
                        int bufferSize = 100000 * buffer;
                        byte[] byteBuffer = new byte[bufferSize];
                        int currentBufferIndex = 0;

                        foreach (var splat in splats)
                        {
                            // Only the first buffer bytes of each serialized record are copied; a
                            // shorter array makes BlockCopy throw, which ends the export with
                            // false.
                            byte[] splatBytes = withSh ? splat.SerializeToBytes02() : splat.SerializeToBytes06();
                            Buffer.BlockCopy(splatBytes, 0, byteBuffer, currentBufferIndex, buffer);
                            splatBytes = null;
                            currentBufferIndex += buffer;

                            // Write buffer when full
                            if (currentBufferIndex >= bufferSize)
                            {
                                writer.Write(byteBuffer, 0, currentBufferIndex);
                                currentBufferIndex = 0; // Reset buffer index
                                GC.Collect();
                            }

                        }

                        // Write any remaining data in the buffer
                        if (currentBufferIndex > 0)
                        {
                            writer.Write(byteBuffer, 0, currentBufferIndex);
                        }
                        // The list is emptied and the caller's reference dropped only after all
                        // data is written; an exception earlier leaves the list intact.
                        splats.Clear();
                        splats = null;
                        GC.Collect();
                        writer.Close();
                        stream.Close();

                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Copies every file of sourceDir into targetDir, overwriting existing files, then recurses
        /// depth-first into each subdirectory with a matching target path. A missing source only
        /// logs an error and returns; missing target folders are created at each level.
        /// </summary>
        internal static void CopyDirectoryRecursive(string sourceDir, string targetDir)
        {
            if (!Directory.Exists(sourceDir))
            {
                Debug.LogError($"Source directory not found: {sourceDir}");
                return;
            }
            if (!Directory.Exists(targetDir))
            {
                Directory.CreateDirectory(targetDir);
            }

            DirectoryInfo sourceInfo = new DirectoryInfo(sourceDir);
            FileInfo[] areas = sourceInfo.GetFiles();
            DirectoryInfo[] connects = sourceInfo.GetDirectories();
            foreach (FileInfo file in areas)
            {
                string targetFilePath = Path.Combine(targetDir, file.Name);
                file.CopyTo(targetFilePath, true);

            }

            foreach (DirectoryInfo subDir in connects)
            {
                string nextTargetSubDir = Path.Combine(targetDir, subDir.Name);
                CopyDirectoryRecursive(subDir.FullName, nextTargetSubDir);
            }

        }

        /// <summary>
        /// Separating-axis loop: projects the eight points of each set onto each axis and returns
        /// false as soon as the two intervals fail to overlap, true if they overlap on every axis.
        /// Intervals that only touch count as separated because Overlap returns 0. Both point
        /// arrays need at least eight entries; minA/maxA hold the interval of pointsB and minB/maxB
        /// that of edgeA.
        /// </summary>
        private static bool CheckOBBOf2OBJ(int length, Vector3[] centroidAxis, Vector3[] pointsB, Vector3[] edgeA)
        {
            for (int i = 0; i < length; i++)
            {
                float minA = float.MaxValue;
                float minB = float.MaxValue;
                float maxA = float.MinValue;
                float maxB = float.MinValue;
                Vector3 axis = centroidAxis[i];

                // A zero axis, which the cross products give when two box axes are parallel, ends
                // the test with true at once, without checking the axes after it.
                if (centroidAxis[i] == Vector3.zero)
                {
                    return true;
                }

                //计算B物体投影
                for (int j = 0; j < 8; j++)
                {
                    float point = Vector3.Dot(pointsB[j], axis);
                    if (point < minA)
                    {
                        minA = point;
                    }

                    if (point > maxA)
                    {
                        maxA = point;
                    }
                }
                //计算A物体投影
                for (int j = 0; j < 8; j++)
                {
                    float point = Vector3.Dot(edgeA[j], axis);

                    if (point < minB)
                    {
                        minB = point;
                    }
                    if (point > maxB)
                    {
                        maxB = point;
                    }

                }

                //两个投影是否重叠
                if (Overlap(minB, maxB, minA, maxA) <= 0)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Component-wise natural log: (1, e, 0) gives (0, 1, -infinity), and negative input gives
        /// NaN.
        /// </summary>
        internal static float3 LogVector(float3 value)
        {
            return math.log(value);
        }

        /// <summary>
        /// Tests the box against each plane using the corner farthest along the plane's normal: if
        /// even that corner has negative signed distance, the whole box is behind the plane and
        /// false is returned. True therefore means the box is at least partly in front of every
        /// plane, not fully inside; an empty plane array gives true.
        /// </summary>
        internal static bool BoundsInsidePlanes(Plane3[] planes, Bounds bounds)
        {
            foreach (Plane3 plane in planes)
            {
                Vector3 P = new Vector3();
                P.x = plane.Normal.x > 0 ? bounds.max.x : bounds.min.x;
                P.y = plane.Normal.y > 0 ? bounds.max.y : bounds.min.y;
                P.z = plane.Normal.z > 0 ? bounds.max.z : bounds.min.z;
                float distance = plane.Normal.x * P.x + plane.Normal.y * P.y + plane.Normal.z * P.z + plane.Distance;
                if (distance < 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Signed distance to a sphere of diameter 1 at the origin of matrix space: local
        /// (0.25,0,0) gives -0.25 and (1,0,0) gives 0.5. Translation in the matrix applies only
        /// through point.w, and the distance stays in that local space.
        /// </summary>
        internal static double SphereSdf(float4 point, Matrix4x4 matrix)
        {
            return math.length(math.mul(matrix, point).xyz) - 0.5f;
        }

        /// <summary>
        /// Builds the 15 separating-axis candidates for two oriented boxes: three axes of each plus
        /// the nine cross products pairing one axis from each. Each axis array needs at least three
        /// entries and each point array eight. Returns true when either argument order of
        /// CheckOBBOf2OBJ finds overlap on every axis.
        /// </summary>
        internal static bool ObbFrustumIntersectsSat(Vector3[] axisA, Vector3[] axisB, Vector3[] PointB, Vector3[] EdgeA)
        {
            Vector3[] axisArray = new Vector3[] {
                       axisA[0], axisA[1], axisA[2],
                       axisB[0], axisB[1], axisB[2],
                       Vector3.Cross(axisA[0], axisB[0]), Vector3.Cross(axisA[0], axisB[1]), Vector3.Cross(axisA[0], axisB[2]),
                       Vector3.Cross(axisA[1], axisB[0]), Vector3.Cross(axisA[1], axisB[1]), Vector3.Cross(axisA[1], axisB[2]),
                       Vector3.Cross(axisA[2], axisB[0]), Vector3.Cross(axisA[2], axisB[1]), Vector3.Cross(axisA[2], axisB[2]),
            };

            bool result = false;

            if (CheckOBBOf2OBJ(axisArray.Length, axisArray, EdgeA, PointB) || CheckOBBOf2OBJ(axisArray.Length, axisArray, PointB, EdgeA))
            {
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Per-axis clamp of the point into the box, then the distance to it, giving 0 inside.
        /// Example: box (0,0,0)-(1,1,1) and point (2,0.5,-1) clamp to (1,0.5,0), distance √2 ≈
        /// 1.414.
        /// </summary>
        internal static float DistanceToBoundsManual(Bounds bounds, Vector3 point)
        {
            Vector3 closest = point;

            if (point.x < bounds.min.x)
            {
                closest.x = bounds.min.x;
            }
            else if (point.x > bounds.max.x)
            {
                closest.x = bounds.max.x;
            }

            if (point.y < bounds.min.y)
            {
                closest.y = bounds.min.y;
            }
            else if (point.y > bounds.max.y)
            {
                closest.y = bounds.max.y;
            }

            if (point.z < bounds.min.z)
            {
                closest.z = bounds.min.z;
            }
            else if (point.z > bounds.max.z)
            {
                closest.z = bounds.max.z;
            }

            return Vector3.Distance(closest, point);
        }

        /// <summary>
        /// Returns 0 when [minX,maxX] and [minY,maxY] are disjoint or only touch, otherwise a
        /// positive number. That number equals the overlap length only for staggered intervals;
        /// when one contains the other it can be larger, e.g. [0,10] and [2,3] give 8, so only its
        /// sign carries meaning.
        /// </summary>
        private static float Overlap(float minX, float maxX, float minY, float maxY)
        {
            if (minX < minY)
            {
                if (maxX < minY)
                {
                    return 0;

                }
                return maxX - minY;
            }

            if (maxY < minX)
            {
                return 0;
            }

            return maxY - minX;
        }

        internal static float DistanceToBoundsFace(Bounds bounds, Vector3 point)
        {
            return Vector3.Distance(bounds.ClosestPoint(point), point);
        }

        /// <summary>
        /// Screen-mask only variant of EvaluateEditsMasked, starting from 1, with the same clip and
        /// invert handling, the same view-space, clip-space and pixel steps and the same
        /// thresholds. Each Data array must hold 1024*1024 samples.
        /// </summary>
        internal static float EvaluateEditsSimple(float4 worldPoint, SelectionState[] states)
        {
            float result = 1;
            float sample;
            float4 clipPos;
            float limit;
            int pixelX, pixelY, pixelIndex;
            for (int i = 0; i < states.Length; i++)
            {

                if (states[i].Mode == SelectMode.clip)
                {
                    if (result < 0f)
                    {
                        return result;
                    }

                    continue;
                }

                if (states[i].Mode == SelectMode.invert)
                {

                    result = -result;

                    // The invert branch must continue here, because the mask code below is not in
                    // an else.
                    continue;
                }

                clipPos = math.mul(states[i].ModelView, worldPoint);

                if (clipPos.z > 0)
                {
                    continue;
                }

                clipPos = math.mul(states[i].ModelViewProjection, worldPoint);
                limit = 1.001f * clipPos.w;
                if (clipPos.z < -limit || clipPos.z > limit || clipPos.x < -limit || clipPos.x > limit || clipPos.y < -limit || clipPos.y > limit)
                {
                    continue;
                }
                clipPos /= clipPos.w;

                pixelX = Mathf.Clamp(Mathf.FloorToInt((clipPos.x + 1) * 512), 0, 1023);
                pixelY = Mathf.Clamp(Mathf.FloorToInt((clipPos.y + 1) * 512), 0, 1023);


                pixelIndex = (1023 - pixelY) * 1024 + pixelX;
                sample = states[i].Data[pixelIndex];

                if (sample < 10)
                {
                    result = -1;
                }
                else if (sample > 170 && sample < 220)
                {
                    result = 1;
                }
            }
            return result;
        }

        internal static float3 LogVectorB(float3 value)
        {
            return math.log(value);
        }

        /// <summary>
        /// Shape-only evaluator starting from initial: box when type is 0, otherwise sphere, each
        /// placed by invMat. Clip, invert, erase and add follow the 3D rules of
        /// EvaluateEditsMasked, so with initial 1 and one add box holding the point at depth 0.3
        /// the result is -0.3.
        /// </summary>
        internal static float EvaluateSelectionFour(float4 point, List<Data3D> items, float initial)
        {
            int count = items.Count;
            float result = initial;
            float distance = 1;
            for (int i = 0; i < count; i++)
            {
                if (items[i].mode == SelectMode.clip)
                {

                    if (result < 0f)
                    {
                        return result;
                    }

                    continue;
                }

                if (items[i].mode == SelectMode.invert)
                {

                    result = -result;

                    continue;
                }


                if (items[i].type == 0)
                {
                    distance = (float)BoxSdfUnit(point, items[i].invMat);
                }
                else
                {
                    distance = (float)SphereSdf(point, items[i].invMat);
                }

                if (items[i].operation == OperationMode.erase)
                {
                    if (distance < 0f && result < 0f)
                    {
                        result = -result;
                    }
                }
                else
                {

                    if (distance < 0f)
                    {
                        result = distance;
                    }

                    continue;
                }

            }
            return result;
        }

        /// <summary>
        /// Signed distance to the unit cube [-0.5,0.5]³ in matrix space: outside, the length of the
        /// positive per-axis excess; inside, the largest excess, which is negative. Local (1,0,0)
        /// gives q (0.5,-0.5,-0.5) and 0.5; the origin gives -0.5.
        /// </summary>
        internal static double BoxSdfUnit(float4 point, Matrix4x4 matrix)
        {
            float4 q = math.abs(math.mul(matrix, point)) - 0.5f;
            return math.length(math.max((double3)q.xyz, 0d)) + math.min(math.max(q.x, math.max(q.y, q.z)), 0f);
        }

        /// <summary>
        /// Möller–Trumbore ray–triangle test; hits on either face count since a negative
        /// determinant is accepted. u and v are the hit's barycentric coordinates, and outside
        /// [0,1] or with u+v&gt;1 the ray misses. distance is the ray parameter t, in units of
        /// ray.direction's length, and stays 0 on a miss.
        /// </summary>
        internal static bool RayTriangleIntersectUnit(Ray ray, Vector3 vertex0, Vector3 vertex1, Vector3 vertex2, out float distance)
        {
            distance = 0f;
            Vector3 edge1 = vertex1 - vertex0;
            Vector3 edge2 = vertex2 - vertex0;
            Vector3 pVec = Vector3.Cross(ray.direction, edge2);
            float det = Vector3.Dot(edge1, pVec);
            // Mathf.Epsilon is the smallest positive float, so only a ray practically parallel to
            // the triangle's plane is rejected here.
            if (det > -Mathf.Epsilon && det < Mathf.Epsilon)
            {
                return false;
            }
            float invDet = 1f / det;
            Vector3 tVec = ray.origin - vertex0;
            float u = invDet * Vector3.Dot(tVec, pVec);
            if (u < 0f || u > 1f)
            {
                return false;
            }
            Vector3 qVec = Vector3.Cross(tVec, edge1);
            float v = invDet * Vector3.Dot(ray.direction, qVec);
            if (v < 0f || u + v > 1f)
            {
                return false;
            }
            float t = invDet * Vector3.Dot(edge2, qVec);
            // Only hits strictly in front of the origin count; a triangle behind the ray or
            // through its origin gives false.
            if (t > Mathf.Epsilon)
            {
                distance = t;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Decodes a smallest-three quaternion: three 10-bit fields hold the smaller components and
        /// the top two bits the index of the dropped largest one. Each field maps from 0..1023 to
        /// about [-0.7071, 0.7071], the largest is rebuilt as the square root of one minus the
        /// others' squares, and saturate keeps that argument in [0,1].
        /// </summary>
        internal static float4 DecodeSmallestThreeQuatUnit(uint packed)
        {
            float4 unpacked = new float4(packed & 0x3ff, packed >> 10 & 0x3ff, packed >> 20 & 0x3ff, packed >> 30 & 3) / new float4(0x3ff, 0x3ff, 0x3ff, 3);
            // Dividing by 3 and multiplying back with rounding restores the 2-bit index 0..3
            // exactly.
            uint largest = (uint)math.round(unpacked.w * 3);
            float4 quat = default;
            // Example: a field of 512 gives 512/1023*1.4142-0.7071 ≈ 0.0007, so three such fields
            // leave the rebuilt component ≈ 1.
            quat.xyz = unpacked.xyz * 1.4142135f - 0.70710677f;
            quat.w = (float)math.sqrt(1d - math.saturate(math.dot(quat.xyz, quat.xyz)));
            // Swizzles move the rebuilt component from w into slot largest: 0 gives (rebuilt, a,
            // b, c), 1 gives (a, rebuilt, b, c), 2 gives (a, b, rebuilt, c), and 3 keeps it in w.
            if (largest == 0)
            {
                quat = quat.wxyz;
            }

            if (largest == 1)
            {
                quat = quat.xwyz;
            }

            if (largest == 2)
            {
                quat = quat.xywz;
            }

            return quat;
        }
    }
}
