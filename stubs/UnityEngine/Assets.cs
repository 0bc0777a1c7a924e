// Stand-in for Unity's assets: meshes, materials and shaders as plain data, and asset bundles read
// from a plain text placeholder, one object a line: "path Component...", the path's first part the asset's name.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public class Mesh : Object
    {
        /// <summary>
        /// A plain field, so changing the array changes the mesh in place, where Unity's vertices
        /// property hands back a copy.
        /// </summary>
        public Vector3[] vertices = new Vector3[0];
        public BoneWeight[] boneWeights = new BoneWeight[0];
        private List<int[]> triangles = new List<int[]> { new int[0] };
        private Bounds? setBounds;

        public bool isReadable { get; private set; } = true;
        public int vertexCount => vertices.Length;
        public int subMeshCount => triangles.Count;

        // From the vertices unless set.
        public Bounds bounds
        {
            get
            {
                // Worked out from the vertices on every read, where Unity keeps stored bounds that
                // are recomputed only on request or when triangles are set.
                if (setBounds.HasValue) return setBounds.Value;
                var b = new Bounds(vertices.FirstOrDefault(), Vector3.zero);
                foreach (var v in vertices) b.Encapsulate(v);
                return b;
            }
            set => setBounds = value;
        }

        public int[] GetTriangles(int submesh) => (int[])triangles[submesh].Clone();

        public uint GetIndexCount(int submesh) => (uint)triangles[submesh].Length;

        public void SetTriangles(List<int> tris, int submesh, bool calculateBounds) => triangles[submesh] = tris.ToArray();

        /// <summary>
        /// This only marks the mesh unreadable and reads still work here, which Unity refuses once
        /// the data is released.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) => isReadable &= !markNoLongerReadable;
    }

    public class Shader : Object
    {
        public bool isSupported = true;
        internal string[] properties;

        public Shader(string name, params string[] properties)
        {
            this.name = name;
            this.properties = properties;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public Shader shader;

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            values = new Dictionary<string, object>(source.values);
        }

        public bool HasProperty(string p) => shader.properties.Contains(p);

        private T Get<T>(string p) => values.TryGetValue(p, out var v) ? (T)v : default;

        public void SetFloat(string p, float v) => values[p] = v;
        public float GetFloat(string p) => Get<float>(p);
        public void SetColor(string p, Color v) => values[p] = v;
        public Color GetColor(string p) => Get<Color>(p);
        public void SetTexture(string p, Texture v) => values[p] = v;
        public Texture GetTexture(string p) => Get<Texture>(p);
    }

    public class Texture : Object
    {
    }

    public class Sprite : Object
    {
    }

    public class AssetBundle : Object
    {
        private static readonly Shader standard = new Shader("Standard", "_Color", "_MainTex", "_BumpMap", "_MetallicGlossMap", "_Glossiness", "_Metallic");
        private readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        // Each mesh-bearing object gets a small blank mesh, each renderer one blank material.
        public static AssetBundle LoadFromFile(string path)
        {
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            foreach (var line in File.ReadAllLines(path))
            {
                var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0) continue;
                var names = parts[0].Split('/');
                if (parts.Skip(1).FirstOrDefault() == "Sprite")
                {
                    bundle.assets[names[0]] = new Sprite { name = names[0] };
                    continue;
                }
                if (!bundle.assets.TryGetValue(names[0], out var root)) bundle.assets[names[0]] = root = new GameObject(names[0]);
                var t = ((GameObject)root).transform;
                foreach (var n in names.Skip(1))
                {
                    var child = t.Find(n);
                    if (!child)
                    {
                        child = new GameObject(n).transform;
                        child.SetParent(t, false);
                    }
                    t = child;
                }
                foreach (var type in parts.Skip(1))
                {
                    var c = t.gameObject.AddComponent(Type.GetType("UnityEngine." + type));
                    var mesh = new Mesh { name = t.name, vertices = new[] { Vector3.zero, Vector3.one } };
                    if (c is MeshFilter mf) mf.sharedMesh = mesh;
                    if (c is SkinnedMeshRenderer smr) smr.sharedMesh = mesh;
                    if (c is Renderer r) r.sharedMaterial = new Material(standard) { name = t.name + "_Mat" };
                }
            }
            return bundle;
        }

        /// <summary>
        /// Gives bare root names as they are written in the file, where Unity gives lower-case
        /// asset paths.
        /// </summary>
        public string[] GetAllAssetNames() => assets.Keys.ToArray();

        public T LoadAsset<T>(string assetName) where T : Object => assets.TryGetValue(assetName, out var a) ? a as T : null;
    }
}
