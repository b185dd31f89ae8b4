// Stand-in for Unity's cameras, meshes, lights and drawing, written from the scripts' calls (not
// Unity's code). Nothing is rendered: Graphics.DrawMesh is recorded in StandInLoop.Drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum DepthTextureMode
    {
        None = 0,
        Depth = 1,
    }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public DepthTextureMode depthTextureMode { get; set; }

        // The first active and enabled camera tagged "MainCamera".
        public static Camera main
        {
            get
            {
                foreach (Camera c in allCameras)
                {
                    if (c.gameObject.tag == "MainCamera") return c;
                }
                return null;
            }
        }

        // No render is under way in the stand-in.
        public static Camera current => null;

        public static Camera[] allCameras => StandInLoop.Active<Camera>().FindAll(c => c.enabled).ToArray();
    }

    public static class Screen
    {
        public static int height { get; set; } = 1080;
    }

    public class Material : Object
    {
    }

    public class MaterialPropertyBlock
    {
    }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; private set; } = new Vector3[0];
        public Vector2[] uv { get; private set; } = new Vector2[0];
        public Color32[] colors32 { get; private set; } = new Color32[0];
        public int[] triangles { get; private set; } = new int[0];

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        /// <summary>
        /// The channel is ignored, so every call replaces uv. In Unity, channel 0 fills uv and
        /// higher channels fill uv2 onwards.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) => uv = uvs.ToArray();
        public void SetColors(List<Color32> inColors) => colors32 = inColors.ToArray();
        /// <summary>
        /// The submesh index is ignored and a single triangle list is kept, where Unity keeps one
        /// list per submesh.
        /// </summary>
        public void SetTriangles(List<int> inTriangles, int submesh) => triangles = inTriangles.ToArray();

        // Nothing is lit or culled in the stand-in: normals, tangents and bounds are not kept.
        public void SetNormals(List<Vector3> inNormals)
        {
        }

        public void SetTangents(List<Vector4> inTangents)
        {
        }

        public void RecalculateBounds()
        {
        }

        public void MarkDynamic()
        {
        }

        public void Clear()
        {
            vertices = new Vector3[0];
            uv = new Vector2[0];
            colors32 = new Color32[0];
            triangles = new int[0];
        }
    }

    public static class Graphics
    {
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex,
            MaterialPropertyBlock properties, bool castShadows, bool receiveShadows)
        {
            StandInLoop.Drawn.Add(new DrawnMesh { Mesh = mesh });
        }
    }

    public class LineRenderer : Renderer
    {
        Vector3[] positions = new Vector3[0];

        public bool useWorldSpace { get; set; } = true;

        public int positionCount
        {
            get => positions.Length;
            set => Array.Resize(ref positions, value);
        }

        public void SetPosition(int index, Vector3 position) => positions[index] = position;

        public Vector3 GetPosition(int index) => positions[index];
    }

    public class Light : Behaviour
    {
        public float intensity { get; set; } = 1f;
    }

    // Gizmos are editor drawing: the stand-in draws nothing.
    public static class Gizmos
    {
        public static Color color { get; set; }

        public static void DrawLine(Vector3 from, Vector3 to)
        {
        }

        public static void DrawWireSphere(Vector3 center, float radius)
        {
        }
    }
}
