/*
 * Loads the axe's mesh and textures from resources embedded in the assembly and turns them into
 * Unity objects, together with the anchor points the item needs. The mesh comes from a JSON file:
 * it is parsed, its array lengths and triangle indices are checked, and then it is built with
 * bounds and tangents. The PNGs are decoded into textures through a reflected
 * ImageConversion.LoadImage call. Load gathers everything, builds a flat normal map and computes
 * the head centre. If any piece fails, or any exception is thrown, it returns null and
 * LeviathanItem keeps the template's look.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace LeviathanAxe.Content;

internal sealed class LeviathanModel
{
    /// <summary>
    /// Target type for JsonUtility, so the field names must match the JSON keys. positions and
    /// normals hold 3 floats per vertex, uvs holds 2, triangles holds index triples, and each edge
    /// point holds exactly 3 floats.
    /// </summary>
    [Serializable]
    private sealed class MeshData
    {
        [SerializeField]
        internal float[] positions = null!;

        [SerializeField]
        internal float[] normals = null!;

        [SerializeField]
        internal float[] uvs = null!;

        [SerializeField]
        internal int[] triangles = null!;

        [SerializeField]
        internal float[] edgeBase = null!;

        [SerializeField]
        internal float[] edgeTip = null!;

        [SerializeField]
        internal float[] edgeFront = null!;
    }

    private const string MeshResource = "leviathan_mesh.json";
    private const string AlbedoResource = "leviathan_albedo.png";
    private const string EmissionResource = "leviathan_emission.png";
    private const string MetalGlossResource = "leviathan_metalgloss.png";

    /// <summary>
    /// Looked up by reflection with the (Texture2D, byte[], bool) signature. When no such method
    /// exists, this is null and every LoadTexture call fails.
    /// </summary>
    private static readonly MethodInfo? LoadImage = typeof(ImageConversion).GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) });

    internal Mesh Mesh { get; private set; } = null!;
    internal Texture2D Albedo { get; private set; } = null!;
    internal Texture2D Emission { get; private set; } = null!;
    internal Texture2D MetalGloss { get; private set; } = null!;
    internal Texture2D FlatNormal { get; private set; } = null!;
    internal Vector3 EdgeBase { get; private set; }
    internal Vector3 EdgeTip { get; private set; }
    internal Vector3 EdgeFront { get; private set; }
    internal Vector3 HeadCenter { get; private set; }

    /// <summary>Mesh and textures, or <c>null</c> if anything fails: the cloned prefab keeps the gold axe's model.</summary>
    internal static LeviathanModel? Load()
    {
        try
        {
            // All four loads run before the null check, so each missing or broken resource logs
            // its own error.
            Mesh? mesh = LoadMesh(out MeshData? data);
            // Albedo and emission use point filtering, metal-gloss uses bilinear, and all three
            // are created as sRGB (linear false).
            Texture2D? albedo = LoadTexture(AlbedoResource, linear: false, FilterMode.Point);
            Texture2D? emission = LoadTexture(EmissionResource, linear: false, FilterMode.Point);
            Texture2D? metalGloss = LoadTexture(MetalGlossResource, linear: false, FilterMode.Bilinear);
            if (mesh == null || albedo == null || emission == null || metalGloss == null)
            {
                return null;
            }

            return new LeviathanModel
            {
                Mesh = mesh,
                Albedo = albedo,
                Emission = emission,
                MetalGloss = metalGloss,
                FlatNormal = FlatNormalMap(),
                EdgeBase = ToVector(data!.edgeBase),
                EdgeTip = ToVector(data.edgeTip),
                EdgeFront = ToVector(data.edgeFront),
                HeadCenter = HeadCenterOf(mesh.vertices, data.edgeBase[2]),
            };
        }
        catch (Exception exception)
        {
            Log.Error($"The Leviathan model could not be loaded: {exception}");
            return null;
        }
    }

    private static Mesh? LoadMesh(out MeshData? data)
    {
        // data is cleared first, so an early return never leaves the out parameter unset.
        data = null;

        byte[]? bytes = ReadResource(MeshResource);
        if (bytes == null)
        {
            return null;
        }

        data = JsonUtility.FromJson<MeshData>(System.Text.Encoding.UTF8.GetString(bytes));
        // The vertex count comes from positions, and the equality checks reject leftover floats.
        // For example, 10 position floats give a count of 3, and 9 != 10 rejects the file.
        int vertexCount = data.positions.Length / 3;
        if (data.positions.Length != vertexCount * 3
            || data.normals.Length != vertexCount * 3
            || data.uvs.Length != vertexCount * 2
            || data.triangles.Length % 3 != 0
            || data.edgeBase.Length != 3
            || data.edgeTip.Length != 3
            || data.edgeFront.Length != 3)
        {
            Log.Error($"\"{MeshResource}\" is malformed: the Leviathan keeps the gold axe's model.");
            return null;
        }

        var positions = new Vector3[vertexCount];
        var normals = new Vector3[vertexCount];
        var uvs = new Vector2[vertexCount];
        for (int i = 0; i < vertexCount; i++)
        {
            positions[i] = new(data.positions[3 * i], data.positions[(3 * i) + 1], data.positions[(3 * i) + 2]);
            normals[i] = new(data.normals[3 * i], data.normals[(3 * i) + 1], data.normals[(3 * i) + 2]);
            uvs[i] = new(data.uvs[2 * i], data.uvs[(2 * i) + 1]);
        }

        // Every triangle index is checked against the vertex range before the mesh is built, so a
        // bad index rejects the whole mesh.
        foreach (int index in data.triangles)
        {
            if (index < 0 || index >= vertexCount)
            {
                Log.Error($"\"{MeshResource}\" has a triangle out of its vertices: the Leviathan keeps the gold axe's model.");
                return null;
            }
        }

        var mesh = new Mesh { name = "leviathanaxe" };
        mesh.vertices = positions;
        mesh.normals = normals;
        mesh.uv = uvs;
        mesh.triangles = data.triangles;
        // Tangents are computed from the normals and UVs assigned above, so this has to come after
        // them. The normal map set in ApplyLook relies on them.
        mesh.RecalculateBounds();
        mesh.RecalculateTangents();
        return mesh;
    }

    private static Texture2D? LoadTexture(string resource, bool linear, FilterMode filter)
    {
        byte[]? bytes = ReadResource(resource);
        if (bytes == null)
        {
            return null;
        }

        // A 2x2 placeholder: LoadImage replaces the size with the image's own. The last argument
        // passed to it (true) makes the texture non-readable after upload.
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: true, linear)
        {
            name = Path.GetFileNameWithoutExtension(resource),
        };
        if (LoadImage == null || !(bool)LoadImage.Invoke(null, new object[] { texture, bytes, true }))
        {
            Log.Error($"\"{resource}\" could not be decoded: the Leviathan keeps the gold axe's model.");
            // A texture that fails to decode is destroyed, so no half-made texture is left behind.
            UnityEngine.Object.Destroy(texture);
            return null;
        }

        texture.filterMode = filter;
        texture.wrapMode = TextureWrapMode.Clamp;
        return texture;
    }

    private static Texture2D FlatNormalMap()
    {
        // 4x4 linear texture in which every pixel is (128, 128, 255). Unpacked as n = c/255*2-1,
        // that gives roughly (0, 0, 1), a normal pointing straight out of the surface on every
        // texel.
        var texture = new Texture2D(4, 4, TextureFormat.RGBA32, mipChain: false, linear: true)
        {
            name = "leviathan_normal",
        };
        var flat = new Color32(128, 128, 255, 255);
        var pixels = new Color32[16];
        for (int i = 0; i < pixels.Length; i++)
        {
            pixels[i] = flat;
        }

        texture.SetPixels32(pixels);
        // No mipmaps are built, and after upload the pixel data is released from CPU memory.
        texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
        return texture;
    }

    private static byte[]? ReadResource(string name)
    {
        using Stream? stream = typeof(LeviathanModel).Assembly.GetManifestResourceStream(name);
        if (stream == null)
        {
            Log.Error($"\"{name}\" is missing from the mod: the Leviathan keeps the gold axe's model.");
            return null;
        }

        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }

    /// <summary>
    /// Returns the centre of the bounds around the vertices whose z is at or above bottom. The
    /// first qualifying vertex seeds the bounds, so the origin of default(Bounds) is never
    /// included. For example, with z values 0.2, 0.8 and 1.0 and bottom 0.5, only the last two
    /// count. If no vertex qualifies, the result is (0, 0, 0).
    /// </summary>
    private static Vector3 HeadCenterOf(Vector3[] vertices, float bottom)
    {
        bool any = false;
        var bounds = default(Bounds);
        foreach (Vector3 vertex in vertices)
        {
            if (vertex.z < bottom)
            {
                continue;
            }

            if (!any)
            {
                bounds = new(vertex, Vector3.zero);
                any = true;
            }
            else
            {
                bounds.Encapsulate(vertex);
            }
        }

        return bounds.center;
    }

    /// <summary>
    /// Reads the first three values. LoadMesh has already checked that each edge array has exactly
    /// three.
    /// </summary>
    private static Vector3 ToVector(float[] values) => new(values[0], values[1], values[2]);
}
