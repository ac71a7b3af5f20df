/*
 * Builds a tube mesh along a stroke of points given in this object's local space. The polyline is
 * smoothed into cubic Bezier segments, with a ring of vertices sampled at each step. Geometry is
 * split across child objects, each holding up to ten points' worth of segments with its own mesh
 * and a renderer sharing one material. Each new point rebuilds only the last two segments, because
 * adding a point moves the end of the previously last one. Near drawing boards, samples are pulled
 * onto the board plane by its flatness, and caps are skipped when fully flat; EndLine closes the
 * stroke and recentres the root.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zensatra.Interfaces;
using Zensatra.Managers;
using Zensatra.Network.Managers;
using UnityEngine;

namespace Zensatra.Tools
{
	[RequireComponent(typeof(MeshFilter))]
	[DisallowMultipleComponent]
	public class DrawingLine : MonoBehaviour, INetworkComponent
	{
		public float Width = 1f;
		public bool FlattenOnSurfaces = true;
		public bool IncrementBoardZOffset = true;
		public Action<DrawingLine, Vector3> PointAdded;
		public Action<DrawingLine> LineEnded;
		public Action<DrawingLine, Color> ColorSet;
		public Color Color => material?.GetColor("_BaseColor") ?? Color.white;
		
		/// <summary>
		/// Samples per segment (t = 0, 0.5, 1 gives three rings), vertices per ring, and points per
		/// child mesh; the vertex and index constants are only initial list capacities.
		/// </summary>
		private const int kSegmentResolution = 2;
		private const int kAngularResolution = 5;
		private const int kMaxPointsPerMesh = 10;
		const float kBoardZIncrement = 0.0000001f;
		const int kVertexPerMesh = 105;
		const int kIndexPerMesh = 200;
		
		List<Vector3> points;
		private Vector3 lastUpVector = Vector3.up;
		/// <summary>
		/// Start point of the last built segment, reused as the start when that segment is rebuilt
		/// on the next point.
		/// </summary>
		Vector3 lastStartPoint;
		List<LineMeshData> meshes = new List<LineMeshData>();
		List<MeshRenderer> renderers = new List<MeshRenderer>();
		/// <summary>
		/// Set to 1 when a start cap vertex occupies index 0 of the first mesh, which pushes every
		/// ring index there up by one.
		/// </summary>
		int capVertexOffset = 0;
		float boardZOffset = 0f;
		private Material material;
		
		struct LineMeshData
		{
			public List<Vector3> Vertices;
			public List<int> Indices;
			public List<Vector3> Normals;
			public Mesh Mesh;
			public int IndexOffet;
			public Transform Transform;
		}
		
		void Awake()
		{
			points = new List<Vector3>();
			Mesh mesh = new Mesh();
			GetComponent<MeshFilter>().mesh = mesh;
			// Renderer.material returns an instance for this renderer; the child renderers share
			// it, so SetColor recolors every part of this line and no other line.
			material = GetComponent<MeshRenderer>().material;
		}

		private void OnDestroy() {
			DrawingManager.RemoveDrawing(this);
		}

		public void NetworkAwake()
		{
			DrawingManager.AddDrawing(this);
		}

		public void SetColor(Color color)
		{
			material.SetColor("_BaseColor", color);
			// Emission is a quarter of the colour, e.g. (1, 0.5, 0) gives (0.25, 0.125, 0).
			Color emissionColor = new Color(color.r * 0.25f, color.g * 0.25f, color.b * 0.25f);
			material.SetColor("_EmissionColor", emissionColor);
			ColorSet?.Invoke(this, color);
		}

		public void AddPoint(Vector3 pointOS)
		{
			points.Add(pointOS);
			Vector3 pointWS = transform.TransformPoint(pointOS);

			// A new child mesh is added at points 1, 11, 21 and so on. Its indexOffset is
			// capVertexOffset + 105n for child n, which CalculateVertices subtracts to get
			// mesh-local indices.
			while (points.Count > meshes.Count * kMaxPointsPerMesh)
			{
				int indexOffset = 0;
				if(meshes.Count > 0)
				{
					indexOffset = capVertexOffset + kVertexPerMesh * meshes.Count;
				}
				
				GameObject go = new GameObject();
				Mesh mesh = new Mesh();
				meshes.Add(new LineMeshData{
					Vertices = new List<Vector3>(kVertexPerMesh),
					Normals = new List<Vector3>(kVertexPerMesh),
					Indices = new List<int>(kIndexPerMesh),
					Mesh = mesh,
					IndexOffet = indexOffset,
					Transform = go.transform
				});
				// An identity local transform keeps child mesh space equal to this object's space,
				// where the points live.
				go.transform.parent = transform;
				go.transform.localPosition = Vector3.zero;
				go.transform.localRotation = Quaternion.identity;
				go.transform.localScale = Vector3.one;
				go.AddComponent<MeshFilter>().mesh = mesh;
				MeshRenderer meshRenderer = go.AddComponent<MeshRenderer>();
				meshRenderer.material = material;
				renderers.Add(meshRenderer);
			}
			
			if (points.Count == 1)
			{
				// The first point gets a start cap unless it lies fully flat on a board. No
				// segment is built until a third point exists.
				if (!DrawingBoardManager.GetSnappingAndFlatness(pointWS, out Plane planeSnapped, out float flatness) || flatness < 1f)
				{
					CreateCap(false, meshes[0]);
					capVertexOffset = 1;
				}
			}
			else if (points.Count > 2)
			{
				CalculateVertices();
				UpdateMesh();
			}
			PointAdded?.Invoke(this, pointOS);
		}
		
		private void CalculateVertices()
		{
			Vector3 prevPoint = Vector3.zero;

			int verticesToRemove = kMaxPointsPerMesh;
			// Each segment stored its j=1 and j=2 rings (2 × 5 vertices) and 2 × 5 quads of 6
			// indices each; these are dropped from segment Count-3 before it is rebuilt.
			int indicesToRemove = kMaxPointsPerMesh * 6;
			
			Vector3 p0 = Vector3.zero;
			Vector3 cp1 = Vector3.zero;
			Vector3 cp2 = Vector3.zero;
			Vector3 p3 = lastStartPoint;

			if (points.Count > 3)
			{
				LineMeshData mesh = meshes[(points.Count - 3) / kMaxPointsPerMesh];
				mesh.Vertices.RemoveRange(mesh.Vertices.Count - verticesToRemove, verticesToRemove);
				mesh.Normals.RemoveRange(mesh.Normals.Count - verticesToRemove, verticesToRemove);
				mesh.Indices.RemoveRange(mesh.Indices.Count - indicesToRemove, indicesToRemove);
				// That segment was the first in its mesh, so it also stored its own j=0 ring.
				if ((points.Count - 3) % kMaxPointsPerMesh == 0)
				{
					mesh.Vertices.RemoveRange(mesh.Vertices.Count - kAngularResolution, kAngularResolution);
					mesh.Normals.RemoveRange(mesh.Normals.Count - kAngularResolution, kAngularResolution);
				}
			}
			
			// Rebuilds segment Count-3, whose end moves now that a following point exists, and
			// builds the new last segment Count-2.
			for (int i = points.Count - 3; i < points.Count - 1; i++)
			{
				CalculateBezierPoints(points, i, ref p0, ref cp1, ref cp2, ref p3);
				int m = i / kMaxPointsPerMesh;
				LineMeshData mesh = meshes[m];
				// Gives the segment's first ring index within its mesh: 10 × (i - 10m), plus the
				// cap offset in mesh 0. For example, i = 12 and m = 1 gives 120 + c - (c + 105) +
				// 5 = 20.
				int indexOffset = (i * kSegmentResolution * kAngularResolution) + capVertexOffset - mesh.IndexOffet + m * kAngularResolution;

				for (int j = 0; j <= kSegmentResolution; j++)
				{
					float t = j / (float)kSegmentResolution;
					Vector3 pt = Mathf.Pow(1 - t, 3) * p0 + 
					             3 * Mathf.Pow(1 - t, 2) * t * cp1 + 
					             3 * (1 - t) * Mathf.Pow(t, 2) * cp2 + 
					             Mathf.Pow(t, 3) * p3;

					if (j == 0)
					{
						// prevPoint holds segment Count-3's start, so this box spans that segment,
						// which no later point changes. The box goes under the mesh holding that
						// segment, which is the previous mesh when i starts a new one.
						if (i == points.Count - 2)
						{
							GameObject capsuleCollider = new GameObject("Collider");
							capsuleCollider.AddComponent<ManipulatorForwarder>().SetRoot(gameObject);
							capsuleCollider.layer = 16;
							capsuleCollider.AddComponent<BoxCollider>().size = new Vector3(
								Width * 3f,
								Width * 3f,
								Vector3.Distance(prevPoint, pt));
							Transform capTransform = capsuleCollider.transform;
							capTransform.parent = meshes[i % kMaxPointsPerMesh == 0 && m > 0 ? m-1 : m].Transform;
							capTransform.localPosition = 0.5f * (prevPoint + pt);
							capTransform.localRotation = Quaternion.LookRotation(pt - prevPoint);
						}
						else
						{
							prevPoint = pt;
						}
					}

					// Near a board, the sample is projected along the board normal onto the plane
					// in local space and moved toward it by flatness, where 1 lands exactly on the
					// plane.
					if (DrawingBoardManager.GetSnappingAndFlatness(transform.TransformPoint(pt), out Plane plane, out float flatness))
					{
						plane = transform.worldToLocalMatrix.TransformPlane(plane);
						Ray ray = new Ray(pt, plane.normal);
						plane.Raycast(ray, out float raycastDist);
						Vector3 surfacePoint = ray.GetPoint(raycastDist);   
						pt = Vector3.Lerp(pt, surfacePoint, flatness);

						if (IncrementBoardZOffset)
						{
							// Every snapped sample raises the offset by 1e-7, so later vertices
							// sit slightly further off the board along its normal than earlier
							// ones.
							boardZOffset += kBoardZIncrement;
						}
					}

					// Derivative of the same Bezier, giving the tube direction at t.
					Vector3 tangent = 3f * (Mathf.Pow(1 - t, 2) * (cp1 - p0) + 
					                        2 * (1 - t) * t * (cp2 - cp1) + 
					                        t * t * (p3 - cp2));
					tangent.Normalize();
					Vector3 upVector;

					// Only the very first sample uses a fixed reference, blended from up toward
					// back as the tangent turns vertical so the cross product stays non-zero;
					// later samples chain from lastUpVector.
					if (i > 0 || j > 0)
					{
						upVector = Vector3.Cross(lastUpVector, tangent).normalized;
					}
					else
					{
						upVector = Vector3.Cross(Vector3.Lerp(Vector3.up, Vector3.back, Mathf.Abs(Vector3.Dot(tangent, Vector3.up))), tangent).normalized;
					}
					// Average out the up vector to fix screwed up vertices and stop weird banking
					lastUpVector = Vector3.Lerp(lastUpVector, Vector3.Cross(tangent, upVector), 0.5f);

					// k runs to 5 so the last quad closes the ring; angle 360 repeats angle 0.
					for (int k = 0; k <= kAngularResolution; k++)
					{
						float ang = 360 * k / (float)kAngularResolution;
						float scale = Width * 0.5f;
						
						Vector3 horizontalByTangent = Quaternion.AngleAxis(ang, tangent) * upVector;
						Vector3 vertex = horizontalByTangent * scale + pt;

						if (FlattenOnSurfaces && flatness > 0f)
						{
							Ray ray = new Ray(vertex, plane.normal);
							plane.Raycast(ray, out float dist);
							vertex = Vector3.Lerp(vertex, ray.GetPoint(dist), flatness);
							vertex += plane.normal * boardZOffset;
						}

						int kBackwardSkip = 0;
						// A segment's j=0 ring is the previous segment's j=2 ring and is not
						// stored again. The exception is the first segment of each mesh, since
						// meshes cannot share vertices. k = 5 is never stored, and kBackwardSkip
						// maps it back to k = 0.
						if (k < kAngularResolution && (i % kMaxPointsPerMesh == 0 || j > 0))
						{
							mesh.Vertices.Add(vertex);
							mesh.Normals.Add(horizontalByTangent.normalized);
						}
						else
						{
							kBackwardSkip = -kAngularResolution;
						}
						
						if (k > 0 && j > 0)
						{
							// Two triangles per quad between rings j-1 and j; with indexOffset 0,
							// j = 1 and k = 5 they are (4, 0, 9) and (9, 0, 5).
							mesh.Indices.Add(indexOffset + (j-1) * kAngularResolution - 1 + k);
							mesh.Indices.Add(indexOffset + (j-1) * kAngularResolution + k + kBackwardSkip);
							mesh.Indices.Add(indexOffset + j * kAngularResolution - 1 + k);

							mesh.Indices.Add(indexOffset + j * kAngularResolution - 1 + k);
							mesh.Indices.Add(indexOffset + (j-1) * kAngularResolution + k + kBackwardSkip);
							mesh.Indices.Add(indexOffset + j * kAngularResolution + k + kBackwardSkip);
						}
					}
				}
			}

			lastStartPoint = p0;
		}

		public void Clear()
		{
			points.Clear();
			for (int i = 0; i < meshes.Count; i++)
			{
				// Destroying the child mesh objects also removes the colliders parented to them.
				Destroy(meshes[i].Transform.gameObject);
			}
			meshes.Clear();
			boardZOffset = 0f;
			capVertexOffset = 0;
		}

		public void EndLine()
		{
			if (points.Count > 2)
			{
				// An end cap goes on the last mesh that has vertices, unless the final point lies
				// fully flat on a board.
				if (!DrawingBoardManager.GetSnappingAndFlatness(transform.TransformPoint(points.Last()), out Plane plane, out float flatness) || flatness < 1f)
				{
					for (int i = meshes.Count - 1; i >= 0; i--)
					{
						if (meshes[i].Vertices.Count > 0)
						{
							CreateCap(true, meshes[i]);
							break;
						}
					}
				}
			}
			
			LineEnded?.Invoke(this);
			FixRootObjectPositioning();
		}

		private void CreateCap(bool endCap, LineMeshData mesh)
		{
			for (int i = 0; i < kAngularResolution; i++)
			{
				// Fans around a centre vertex appended after the indices: index 0 for the start
				// cap, Vertices.Count for the end cap. With 15 vertices, the end cap makes
				// (15,13,14), (15,12,13), (15,11,12), (15,10,11) and the closing (15,14,10) over
				// the last ring.
				mesh.Indices.Add(endCap ? mesh.Vertices.Count : 0);				
				if (i < kAngularResolution - 1)
				{
					if (endCap)
					{
						mesh.Indices.Add(mesh.Vertices.Count - i - 2);
						mesh.Indices.Add(mesh.Vertices.Count - i - 1);
					}
					else
					{
						mesh.Indices.Add(i + 2);
						mesh.Indices.Add(i + 1);
					}
				}
				else
				{
					if (endCap)
					{
						mesh.Indices.Add(mesh.Vertices.Count - 1);
						mesh.Indices.Add(mesh.Vertices.Count - i - 1);					
					}
					else
					{ 
						mesh.Indices.Add(1);
						mesh.Indices.Add(i + 1);
					}
				}
			}

			// The centre is the latest raw, unsnapped point, which for a start cap is the first
			// point.
			mesh.Vertices.Add(points.Last());
			mesh.Normals.Add(Vector3.up);

			// The start cap is uploaded later, together with the first segments.
			if (endCap)
			{
				UpdateMesh();
			}
		}

		private void UpdateMesh()
		{
			// Only the last two meshes can change on a rebuild. Stopping at an empty one skips a
			// mesh just created for a point that has no segment yet.
			for(int i = Math.Max(0, meshes.Count - 2); i < meshes.Count; i++)
			{
				LineMeshData meshData = meshes[i];
				if(meshData.Vertices.Count == 0)
				{
					return;
				}
				meshData.Mesh.SetVertices(meshData.Vertices);
				meshData.Mesh.SetNormals(meshData.Normals);
				meshData.Mesh.SetTriangles(meshData.Indices, 0);
			}
		}

		/// <summary>
		/// Control points sit at 1/3 and 2/3 of the chord. Each inner end is the midpoint of this
		/// cp2 and the next chord's 1/3 point, which keeps joints smooth. For example, (0,0,0),
		/// (3,0,0), (3,3,0) gives cp1 (1,0,0), cp2 (2,0,0) and end (2.5,0.5,0).
		/// </summary>
		private static void CalculateBezierPoints(List<Vector3> linePoints, int index, ref Vector3 start, ref Vector3 controlPoint1, ref Vector3 controlPoint2, ref Vector3 end)
		{
			if (index == 0)
			{
				start = linePoints[0];
			}
			else
			{
				start = end;
			}
			controlPoint1 = Vector3.Lerp(linePoints[index], linePoints[index + 1], 1f / 3f);
			controlPoint2 = Vector3.Lerp(linePoints[index], linePoints[index + 1], 2f / 3f);

			if (index == linePoints.Count - 2)
			{
				end = linePoints[index + 1];
			}
			else
			{
				end = Vector3.Lerp(controlPoint2, Vector3.Lerp(linePoints[index + 1], linePoints[index + 2], 1f / 3f), 0.5f);
			}
		}

		// This is needed to avoid late sync due to wrong delta-compression
		void FixRootObjectPositioning()
		{
			// Calculate bounding box to find the true center of the drawing
			Bounds bounds = new Bounds();
			
			Collider[] colliders = GetComponentsInChildren<Collider>();
			if (colliders.Length == 0)
			{
				return;
			}

			// Starting the bounds at the first collider keeps the default origin from being
			// encapsulated.
			bounds.center = colliders[0].transform.position;
			foreach (Collider collider in colliders)
			{
				bounds.Encapsulate(collider.transform.position);
			}		
			
			// Temporarily move renderers out to avoid jitter
			foreach (MeshRenderer renderer in renderers)
			{
				// Renderers are unparented during the move and reparented keeping their world
				// pose, so the drawing stays in place while the root origin moves to the centre.
				renderer.transform.parent = null;
			}

			gameObject.transform.position = bounds.center;

			foreach (MeshRenderer renderer in renderers)
			{
				renderer.transform.SetParent(transform);
			}	
		}
	}
}
