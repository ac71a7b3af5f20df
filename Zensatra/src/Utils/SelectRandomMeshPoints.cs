/*
 * Picks a random point on a mesh's surface in world space, weighting triangles by area so that
 * each unit of area is equally likely.
 */
using UnityEngine;

namespace Zensatra.Utils
{
    public static class SelectRandomMeshPoints
    {
        /// <summary>
        /// A uniformly random point on the mesh surface in world space: triangles are picked by
        /// area, then a point inside the triangle.
        /// </summary>
        public static Vector3 GetRandomPointOnSurface(this MeshFilter meshFilter)
        {
            Mesh mesh = meshFilter.sharedMesh;
            if (mesh == null || mesh.triangles.Length < 3)
            {
                return meshFilter.transform.position;
            }
            Vector3[] vertices = mesh.vertices;
            int[] triangles = mesh.triangles;
            float[] areas = new float[triangles.Length / 3];
            float total = 0;
            for (int i = 0; i < areas.Length; i++)
            {
                Vector3 a = vertices[triangles[i * 3]], b = vertices[triangles[i * 3 + 1]], c = vertices[triangles[i * 3 + 2]];
                total += Vector3.Cross(b - a, c - a).magnitude * 0.5f;
                // areas holds running totals, not per-triangle areas. Triangles of area 1 and 3
                // give [1, 4] and a total of 4, so a pick of 2.5 lands on the second triangle.
                areas[i] = total;
            }
            float pick = Random.Range(0f, total);
            int t = 0;
            // The bound stops at the last triangle even if rounding leaves pick above its running
            // total.
            while (t < areas.Length - 1 && areas[t] < pick)
            {
                t++;
            }
            float u = Random.Range(0f, 1f), v = Random.Range(0f, 1f);
            // Points with u + v > 1 fall outside the triangle; mirroring both values puts them
            // back inside and keeps the spread uniform.
            if (u + v > 1)
            {
                u = 1 - u;
                v = 1 - v;
            }
            Vector3 p0 = vertices[triangles[t * 3]], p1 = vertices[triangles[t * 3 + 1]], p2 = vertices[triangles[t * 3 + 2]];
            return meshFilter.transform.TransformPoint(p0 + (p1 - p0) * u + (p2 - p0) * v);
        }
    }
}
