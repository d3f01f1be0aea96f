/*
 * Finds the swaying surface an axe stuck in and moves the axe along with it. Find searches the
 * renderers below a root for the first material that passes Sways, then stores the nearest
 * triangle to the entry point in the renderer's local space, with the barycentric weights of the
 * closest point. If the mesh cannot be read, it stores the entry point alone. Apply is meant to
 * run every frame: it recomputes the wind offset of each stored corner, turns the before and after
 * positions of the weighted point into a bend rotation and an offset, and changes the position and
 * rotation passed in.
 */
using UnityEngine;

namespace LeviathanAxe.Throwing
{
    // Vegetation sways in its vertex shader, not by its transform. To keep
    // a stuck axe on the visible surface, the sway is rebuilt on the CPU from
    // the material's sway properties and the global wind, at the triangle
    // nearest to the axe's entry point, and applied to the axe's position
    // and rotation.

    internal sealed class TreeSway
    {
        private const string ShaderName = "Custom/Vegetation";
        private const float PhaseRatio = 0.61234f;
        private static readonly int HeightId = Shader.PropertyToID("_Height");
        private static readonly int UV2HeightId = Shader.PropertyToID("_UV2Height");
        private static readonly int SwaySpeedId = Shader.PropertyToID("_SwaySpeed");
        private static readonly int SwayDistanceId = Shader.PropertyToID("_SwayDistance");
        private static readonly int Wind1Id = Shader.PropertyToID("_GlobalWind1");
        private static readonly int Wind2Id = Shader.PropertyToID("_GlobalWind2");
        private static readonly int WindAlphaId = Shader.PropertyToID("_GlobalWindAlpha");

        private readonly Transform _object;
        private readonly float _height;
        private readonly float _speed;
        private readonly float _distance;
        /// <summary>
        /// Corners are in the renderer's local space. _weights has one component per corner.
        /// </summary>
        private readonly Vector3[] _corners;
        private readonly Vector3 _weights;

        private TreeSway(Transform obj, Material material, Vector3[] corners, Vector3 weights)
        {
            _object = obj;
            _height = material.GetFloat(HeightId);
            _distance = material.GetFloat(SwayDistanceId);
            // A material without _SwaySpeed gets speed 0, which holds Swing at a fixed value set
            // by the object's world position.
            _speed = material.HasProperty(SwaySpeedId) ? material.GetFloat(SwaySpeedId) : 0f;
            _corners = corners;
            _weights = weights;
        }

        internal bool Valid { get { return _object != null; } }

        internal static TreeSway Find(GameObject root, Vector3 entry)
        {
            foreach (MeshRenderer renderer in root.GetComponentsInChildren<MeshRenderer>())
            {
                // The first renderer with any swaying material decides the result. Later renderers
                // are not checked.
                Material[] materials = renderer.sharedMaterials;
                for (int submesh = 0; submesh < materials.Length; submesh++)
                {
                    if (!Sways(materials[submesh])) continue;

                    Vector3 local = renderer.transform.InverseTransformPoint(entry);
                    MeshFilter filter = renderer.GetComponent<MeshFilter>();
                    Mesh mesh = filter != null ? filter.sharedMesh : null;
                    Vector3[] corners;
                    Vector3 weights;
                    int swayed;
                    if (mesh != null && mesh.isReadable
                        && NearestTriangle(mesh, materials, local, out corners, out weights, out swayed))
                    {
                        // The nearest triangle may lie on a different swaying submesh than the one
                        // that started the search, so that submesh's material is used.
                        return new TreeSway(renderer.transform, materials[swayed], corners, weights);
                    }
                    // Fallback for a missing or unreadable mesh: the entry point is the only
                    // corner, with weight 1 from the x of Vector3.right.
                    return new TreeSway(renderer.transform, materials[submesh],
                        new[] { local }, Vector3.right);
                }
            }
            return null;
        }

        private static bool Sways(Material material)
        {
            // Only materials with a positive sway distance and height qualify. A non-zero
            // _UV2Height also rules a material out, because this code derives the sway height from
            // the vertex y.
            return material != null && material.shader != null
                && material.shader.name == ShaderName
                && material.HasProperty(SwayDistanceId) && material.HasProperty(HeightId)
                && material.GetFloat(SwayDistanceId) > 0f && material.GetFloat(HeightId) > 0f
                && (!material.HasProperty(UV2HeightId) || material.GetFloat(UV2HeightId) == 0f);
        }

        internal void Apply(ref Vector3 position, ref Quaternion rotation)
        {
            Vector3 origin = _object.position;
            // The shader-side time is rebuilt here as seconds since level load divided by 20.
            float time = Time.timeSinceLevelLoad / 20f;
            Matrix4x4 worldToLocal = _object.worldToLocalMatrix;

            // Two global wind vectors, blended by _GlobalWindAlpha.
            Vector4 wind1 = Shader.GetGlobalVector(Wind1Id);
            Vector4 wind2 = Shader.GetGlobalVector(Wind2Id);
            float alpha = Shader.GetGlobalFloat(WindAlphaId);
            float swing1 = Swing(wind1, origin, time);
            float swing2 = Swing(wind2, origin, time);
            // The wind direction is turned into object space and scaled by the material distance,
            // the wind's w strength and the current swing.
            var sway1 = worldToLocal.MultiplyVector(new Vector3(wind1.x, wind1.y, wind1.z)) * (_distance * wind1.w * swing1);
            var sway2 = worldToLocal.MultiplyVector(new Vector3(wind2.x, wind2.y, wind2.z)) * (_distance * wind2.w * swing2);

            // The weighted corners before and after the sway give a rotation
            // and an offset that carry the axe along with the surface.
            Vector3 from = Vector3.zero;
            Vector3 to = Vector3.zero;
            for (int i = 0; i < _corners.Length; i++)
            {
                Vector3 corner = _corners[i];
                // The offset grows with the square of the height share. Example: with height 10, a
                // corner at y 5 gets 0.25 of the full offset, a corner at y 0 gets none, and
                // anything at y 10 or above gets all of it.
                float part = Mathf.Clamp01(corner.y / _height);
                Vector3 offset = Vector3.LerpUnclamped(sway1, sway2, alpha) * (part * part);
                float weight = _weights[i];
                from += corner * weight;
                // Each corner keeps its distance from the object origin, so it moves on a sphere
                // around the origin instead of simply being shifted.
                to += (corner + offset).normalized * corner.magnitude * weight;
            }

            // Nothing is changed when the weighted point is at the origin or the sway is too small
            // to give a stable rotation.
            if (from.sqrMagnitude < 1e-6f || (to - from).sqrMagnitude < 1e-10f) return;

            Quaternion bend = Quaternion.FromToRotation(from, to);
            // Adding to - bend * from moves the weighted point exactly onto its swayed place. The
            // axe position is carried by the same bend and offset in object space and then turned
            // back into world space.
            Vector3 swung = bend * worldToLocal.MultiplyPoint3x4(position) + (to - bend * from);
            position = _object.localToWorldMatrix.MultiplyPoint3x4(swung);

            Quaternion tilt = _object.rotation;
            // The bend is in object space. Wrapping it in the object's rotation and its inverse
            // applies it in world space before the axe's own rotation.
            rotation = tilt * bend * Quaternion.Inverse(tilt) * rotation;
        }

        private float Swing(Vector4 wind, Vector3 origin, float time)
        {
            // Stronger wind (larger w) speeds the phase up. The object's world x and z shift the
            // two sines so that neighbouring objects do not sway in step.
            float phase = (wind.w * 0.5f + 0.5f) * _speed * time;
            return Mathf.Sin(phase + origin.x) * Mathf.Sin(phase * PhaseRatio + origin.z) + 0.5f;
        }

        private static bool NearestTriangle(Mesh mesh, Material[] materials, Vector3 point,
            out Vector3[] corners, out Vector3 weights, out int submesh)
        {
            corners = null;
            weights = Vector3.zero;
            submesh = -1;
            // mesh.vertices hands back a copy, so it is read once outside the triangle loop.
            Vector3[] vertices = mesh.vertices;
            float best = float.MaxValue;

            for (int sub = 0; sub < mesh.subMeshCount && sub < materials.Length; sub++)
            {
                if (!Sways(materials[sub])) continue;
                int[] triangles = mesh.GetTriangles(sub);
                for (int i = 0; i + 2 < triangles.Length; i += 3)
                {
                    Vector3 a = vertices[triangles[i]];
                    Vector3 b = vertices[triangles[i + 1]];
                    Vector3 c = vertices[triangles[i + 2]];
                    Vector3 w = ClosestWeights(point, a, b, c);
                    float distance = (a * w.x + b * w.y + c * w.z - point).sqrMagnitude;
                    // Written as !(distance < best) so a NaN distance is skipped as well.
                    if (!(distance < best)) continue;

                    best = distance;
                    corners = new[] { a, b, c };
                    weights = w;
                    submesh = sub;
                }
            }

            // False when no swaying submesh had a complete triangle.
            return corners != null;
        }

        // Closest point's barycentric weights (Ericson, Real-Time Collision
        // Detection 5.1.5).
        private static Vector3 ClosestWeights(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a;
            Vector3 ac = c - a;
            Vector3 ap = p - a;
            float d1 = Vector3.Dot(ab, ap);
            float d2 = Vector3.Dot(ac, ap);
            // Point lies in the region of corner a. Example: triangle a (0,0,0), b (1,0,0), c
            // (0,1,0) and point (-1,-1,0) give d1 = d2 = -1, so the weights are (1,0,0).
            if (d1 <= 0f && d2 <= 0f) return new Vector3(1f, 0f, 0f);

            Vector3 bp = p - b;
            float d3 = Vector3.Dot(ab, bp);
            float d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) return new Vector3(0f, 1f, 0f);

            float vc = d1 * d4 - d3 * d2;
            // Closest point is on edge ab. Example: point (0.5,-1,0) with the same triangle gives
            // d1 0.5, d3 -0.5 and vc -1, so t is 0.5 and the weights are (0.5,0.5,0), the point
            // (0.5,0,0).
            if (vc <= 0f && d1 >= 0f && d3 <= 0f)
            {
                float t = d1 / (d1 - d3);
                return new Vector3(1f - t, t, 0f);
            }

            Vector3 cp = p - c;
            float d5 = Vector3.Dot(ab, cp);
            float d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) return new Vector3(0f, 0f, 1f);

            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f)
            {
                float t = d2 / (d2 - d6);
                return new Vector3(1f - t, 0f, t);
            }

            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && (d4 - d3) >= 0f && (d5 - d6) >= 0f)
            {
                float t = (d4 - d3) / ((d4 - d3) + (d5 - d6));
                return new Vector3(0f, 1f - t, t);
            }

            // The point projects inside the triangle, so the three sub-areas scaled by their sum
            // give weights that add up to 1.
            float denominator = 1f / (va + vb + vc);
            float v = vb * denominator;
            float w = vc * denominator;
            return new Vector3(1f - v - w, v, w);
        }
    }
}
