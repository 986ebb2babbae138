// stand-in for TriLib 2 (TriLibCore): loads a Wavefront OBJ file (with its .mtl) into GameObjects
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace TriLibCore
{
    public class AssetLoaderContext
    {
        public GameObject RootGameObject;
        public Dictionary<string, Material> LoadedMaterials = new Dictionary<string, Material>();
    }

    /// <summary>
    /// The interface is empty in this stub, unlike TriLib's, which also gives access to the inner
    /// exception and the loading context.
    /// </summary>
    public interface IContextualizedError
    {
    }

    internal class ContextualizedError : IContextualizedError
    {
        private readonly Exception m_exception;

        public ContextualizedError(Exception exception)
        {
            m_exception = exception;
        }

        public override string ToString()
        {
            return m_exception.Message;
        }
    }

    public static class AssetLoader
    {
        // faces of one object/group drawn with one material
        private class Part
        {
            public string Name;
            public string MaterialName;
            public List<int[]> Faces = new List<int[]>();
        }

        /// <summary>
        /// Reads the OBJ file, builds one child GameObject (MeshFilter + MeshRenderer) per object/material part
        /// under a root named after the file, then calls onProgress, onLoad and onMaterialsLoad in that order;
        /// onError instead when the file can't be read.
        /// </summary>
        public static AssetLoaderContext LoadModelFromFile(string path, Action<AssetLoaderContext> onLoad, Action<AssetLoaderContext> onMaterialsLoad,
            Action<AssetLoaderContext, float> onProgress, Action<IContextualizedError> onError, GameObject wrapperGameObject)
        {
            // The stub loads synchronously on the calling thread and reports progress once with 1,
            // unlike TriLib, which loads asynchronously and reports progress as it goes.
            var context = new AssetLoaderContext();
            try
            {
                Read(path, context, wrapperGameObject);
            }
            catch (Exception ex)
            {
                onError?.Invoke(new ContextualizedError(ex));
                return context;
            }

            onProgress?.Invoke(context, 1f);
            onLoad?.Invoke(context);
            onMaterialsLoad?.Invoke(context);
            return context;
        }

        private static void Read(string path, AssetLoaderContext context, GameObject wrapperGameObject)
        {
            var positions = new List<Vector3>();
            var parts = new List<Part>();
            var colors = new Dictionary<string, Color>();
            string objectName = Path.GetFileNameWithoutExtension(path);
            Part part = null;

            foreach (var rawLine in File.ReadAllLines(path))
            {
                var tokens = rawLine.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (tokens.Length == 0)
                {
                    continue;
                }

                switch (tokens[0])
                {
                    case "v":
                        positions.Add(new Vector3(ParseFloat(tokens[1]), ParseFloat(tokens[2]), ParseFloat(tokens[3])));
                        break;
                    case "o":
                    case "g":
                        objectName = tokens.Length > 1 ? string.Join(" ", tokens, 1, tokens.Length - 1) : objectName;
                        part = null;
                        break;
                    case "usemtl":
                        string materialName = tokens.Length > 1 ? tokens[1] : "";
                        part = new Part { Name = objectName, MaterialName = materialName };
                        parts.Add(part);
                        break;
                    case "mtllib":
                        ReadMaterialLibrary(Path.Combine(Path.GetDirectoryName(path) ?? "", string.Join(" ", tokens, 1, tokens.Length - 1)), colors);
                        break;
                    case "f":
                        if (part == null)
                        {
                            part = new Part { Name = objectName, MaterialName = "" };
                            parts.Add(part);
                        }
                        var face = new int[tokens.Length - 1];
                        for (int i = 1; i < tokens.Length; i++)
                        {
                            // Only the position index of each face corner is kept; texture and
                            // normal indices after '/' are dropped, so the meshes get no UVs or
                            // imported normals, unlike TriLib.
                            int index = int.Parse(tokens[i].Split('/')[0], CultureInfo.InvariantCulture);
                            face[i - 1] = index < 0 ? positions.Count + index : index - 1;
                        }
                        part.Faces.Add(face);
                        break;
                }
            }

            var root = new GameObject(Path.GetFileNameWithoutExtension(path));
            if (wrapperGameObject != null)
            {
                root.transform.SetParent(wrapperGameObject.transform, false);
            }

            foreach (var p in parts)
            {
                if (p.Faces.Count == 0)
                {
                    continue;
                }

                if (!context.LoadedMaterials.TryGetValue(p.MaterialName, out var material))
                {
                    // Only the .mtl diffuse colour and dissolve are applied and no texture maps
                    // are loaded, unlike TriLib, which also imports material textures.
                    material = new Material(Shader.Find("Universal Render Pipeline/Lit"));
                    material.name = p.MaterialName;
                    material.SetColor("_BaseColor", colors.TryGetValue(p.MaterialName, out var color) ? color : Color.white);
                    context.LoadedMaterials.Add(p.MaterialName, material);
                }

                // OBJ is right-handed, Unity left-handed: mirror X and reverse the winding
                var vertices = new List<Vector3>();
                var triangles = new List<int>();
                var remap = new Dictionary<int, int>();
                foreach (var face in p.Faces)
                {
                    for (int i = 1; i + 1 < face.Length; i++)
                    {
                        foreach (int index in new[] { face[0], face[i + 1], face[i] })
                        {
                            if (!remap.TryGetValue(index, out int vertex))
                            {
                                var position = positions[index];
                                vertex = vertices.Count;
                                vertices.Add(new Vector3(-position.x, position.y, position.z));
                                remap.Add(index, vertex);
                            }
                            triangles.Add(vertex);
                        }
                    }
                }

                var mesh = new Mesh();
                mesh.name = p.Name;
                mesh.SetVertices(vertices.ToArray());
                mesh.triangles = triangles.ToArray();

                var child = new GameObject(p.Name);
                child.transform.SetParent(root.transform, false);
                child.AddComponent<MeshFilter>().sharedMesh = mesh;
                child.AddComponent<MeshRenderer>().sharedMaterials = new[] { material };
            }

            context.RootGameObject = root;
        }

        // diffuse colour (Kd) and dissolve (d) of each material
        private static void ReadMaterialLibrary(string path, Dictionary<string, Color> colors)
        {
            if (!File.Exists(path))
            {
                return;
            }

            string name = null;
            foreach (var rawLine in File.ReadAllLines(path))
            {
                var tokens = rawLine.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (tokens.Length < 2)
                {
                    continue;
                }

                if (tokens[0] == "newmtl")
                {
                    name = tokens[1];
                    colors[name] = Color.white;
                }
                else if (name != null && tokens[0] == "Kd" && tokens.Length >= 4)
                {
                    colors[name] = new Color(ParseFloat(tokens[1]), ParseFloat(tokens[2]), ParseFloat(tokens[3]), colors[name].a);
                }
                else if (name != null && tokens[0] == "d")
                {
                    var color = colors[name];
                    color.a = ParseFloat(tokens[1]);
                    colors[name] = color;
                }
            }
        }

        private static float ParseFloat(string text)
        {
            return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
        }
    }
}

namespace TriLibCore.Extensions
{
    public static class MatrixExtensions
    {
        public static Vector3 GetMatrixPosition(this Matrix4x4 matrix)
        {
            var column = matrix.GetColumn(3);
            return new Vector3(column.x, column.y, column.z);
        }

        public static Vector3 GetMatrixScale(this Matrix4x4 matrix)
        {
            return new Vector3(Length(matrix.GetColumn(0)), Length(matrix.GetColumn(1)), Length(matrix.GetColumn(2)));
        }

        private static float Length(Vector4 column)
        {
            return new Vector3(column.x, column.y, column.z).magnitude;
        }

        /// <summary>
        /// Rotation of the matrix: +z along its third column, +y leaning to its second (scale and mirror dropped).
        /// </summary>
        public static Quaternion GetMatrixRotation(this Matrix4x4 matrix)
        {
            var c1 = matrix.GetColumn(1);
            var c2 = matrix.GetColumn(2);
            var forward = new Vector3(c2.x, c2.y, c2.z).normalized;
            var right = Vector3.Cross(new Vector3(c1.x, c1.y, c1.z), forward).normalized;
            var up = Vector3.Cross(forward, right);

            // quaternion of the rotation matrix with columns right, up, forward
            float trace = right.x + up.y + forward.z;
            if (trace > 0f)
            {
                float s = Mathf.Sqrt(trace + 1f) * 2f;
                return new Quaternion((up.z - forward.y) / s, (forward.x - right.z) / s, (right.y - up.x) / s, 0.25f * s);
            }
            if (right.x > up.y && right.x > forward.z)
            {
                float s = Mathf.Sqrt(1f + right.x - up.y - forward.z) * 2f;
                return new Quaternion(0.25f * s, (up.x + right.y) / s, (forward.x + right.z) / s, (up.z - forward.y) / s);
            }
            if (up.y > forward.z)
            {
                float s = Mathf.Sqrt(1f + up.y - right.x - forward.z) * 2f;
                return new Quaternion((up.x + right.y) / s, 0.25f * s, (forward.y + up.z) / s, (forward.x - right.z) / s);
            }
            float t = Mathf.Sqrt(1f + forward.z - right.x - up.y) * 2f;
            return new Quaternion((forward.x + right.z) / t, (forward.y + up.z) / t, 0.25f * t, (right.y - up.x) / t);
        }
    }
}
