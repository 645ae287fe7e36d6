/*
 * Keeps a fixed ring buffer of skidmark nodes and draws each node as one quad of a single dynamic
 * mesh. Callers feed contact points through AddSkidMark. They pass back the index it returned last
 * time to extend a trail, or -1 to start a new one. Each call records the touched index in
 * dirtyNodes. LateUpdate then rewrites only those quads and clears the list, so many additions in
 * one frame cost a single mesh upload. Returned indices keep growing past maxSkidmarkNodes and are
 * wrapped with modulo, so once the buffer is full the oldest nodes are overwritten.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Shared.Vehicle
{
	/// <summary>
	/// The MeshFilter holds the trail mesh that Awake fetches, and the MeshRenderer draws it.
	/// </summary>
	[RequireComponent(typeof(MeshFilter))]
	[RequireComponent(typeof(MeshRenderer))]
	public class SkidmarkManager : MonoBehaviour
	{
		/// <summary>
		/// One trail point. pos is lifted along normal, and posLeft and posRight are its two edge
		/// vertices. prevSkidmarkIndex is the unwrapped index of the node it joins, or -1 for a
		/// trail start. finalPos marks the point as fixed, so the next call starts a new node
		/// instead of moving this one.
		/// </summary>
		public struct SkidmarkNode
		{
			public Vector3 pos;
			public Vector3 normal;
			public Vector4 tangent;
			public Vector3 posLeft;
			public Vector3 posRight;
			public float intensity;
			public int prevSkidmarkIndex;
			public Color color;
			public bool finalPos;
		}

		private SkidmarkNode[] skidmarks;
		/// <summary>
		/// Counts nodes started since the last Reset and is never wrapped, so it can exceed
		/// maxSkidmarkNodes; its value modulo the buffer size is the next slot to overwrite.
		/// </summary>
		private int numNodes;

		/// <summary>
		/// Unwrapped indices changed since the last LateUpdate; a node moved several times appears
		/// more than once, and rewriting its quad again gives the same result.
		/// </summary>
		private List<int> dirtyNodes = new List<int>(64);

		/// <summary>
		/// Squared so the distance test can compare against sqrMagnitude; it is computed only in
		/// Awake, so later edits to minDistanceBetweenNodes are not picked up.
		/// </summary>
		private float minDistanceBetweenNodesSq;

		/// <summary>
		/// Read in Awake to size every buffer; each node owns 4 vertices and 6 triangle indices.
		/// </summary>
		public int maxSkidmarkNodes = 1024;
		public float skidmarkWidth = 0.05f;
		/// <summary>
		/// Every node is pushed this far along its surface normal so the mark sits above the
		/// ground.
		/// </summary>
		public float height = 0.1f;
		public float minDistanceBetweenNodes = 0.25f;

		public float timeBetweenNodes = 0.025f;

		private Mesh mesh;

		/// <summary>
		/// Slot s of the ring buffer owns vertex entries 4s to 4s+3 and triangle entries 6s to 6s+5
		/// in these stores.
		/// </summary>
		private ListArray<Vector3> meshVerts;
		private ListArray<Vector3> meshNormals;
		private ListArray<Vector4> meshTangents;
		private ListArray<Color> meshColors;
		private ListArray<Vector2> meshUVs;
		private ListArray<int> meshTriangles;

		public static Color DefaultSkidmarkColor {
			get { return new Color(0, 0, 0, 1); }
		}

		/// <summary>
		/// Awake needs mesh and every channel store to exist before calling Reset, which writes
		/// into all of them.
		/// </summary>
		private	void Awake ()
		{
			minDistanceBetweenNodesSq = minDistanceBetweenNodes * minDistanceBetweenNodes;

			skidmarks = new SkidmarkNode[maxSkidmarkNodes];
			numNodes = 0;

			for (int i = 0; i<maxSkidmarkNodes; ++i)
			{
				skidmarks[i] = new SkidmarkNode();
			}

			MeshFilter meshFilter = GetComponent(typeof(MeshFilter)) as MeshFilter;
			// Gives the filter a fresh Mesh when it reports none, so mesh below has something to
			// write to.
			if (meshFilter != null && meshFilter.mesh == null)
			{
				meshFilter.mesh = new Mesh();
			}

			mesh = meshFilter.mesh;

			meshVerts		= new ListArray<Vector3>(maxSkidmarkNodes * 4);
			meshNormals		= new ListArray<Vector3>(maxSkidmarkNodes * 4);
			meshTangents	= new ListArray<Vector4>(maxSkidmarkNodes * 4);
			meshColors		= new ListArray<Color> (maxSkidmarkNodes * 4);
			meshUVs			= new ListArray<Vector2>(maxSkidmarkNodes * 4);
			meshTriangles	= new ListArray<int>	(maxSkidmarkNodes * 6);

			Reset();
		}

		/// <summary>
		/// Runs after the frame's Update calls, so every skidmark added this frame is merged into
		/// one rewrite.
		/// </summary>
		private void LateUpdate ()
		{
			if (dirtyNodes.Count > 0)
			{
				UpdateDirtySkidmarkMesh();
				dirtyNodes.Clear();
			}
		}

		/// <summary>
		/// Drops all nodes and the dirty list, then refills only the UVs, one set of corners per
		/// slot. Any index a caller still holds refers to a cleared slot afterwards.
		/// </summary>
		public void Reset ()
		{
			numNodes = 0;
			for (int i = 0; i<maxSkidmarkNodes; ++i)
			{
				skidmarks[i] = new SkidmarkNode();
			}

			// WARNING: indices on the tris must match the construction
			meshVerts.Clear();
			meshNormals.Clear();
			meshTangents.Clear();
			meshColors.Clear();
			meshUVs.Clear();
			meshTriangles.Clear();
			dirtyNodes.Clear();

			// The UV corner order follows the vertex order: the previous node's left and right
			// edges first, then the current node's left and right.
			for (int i = 0; i<maxSkidmarkNodes; ++i)
			{
				meshUVs.Add(new Vector2(0, 0));
				meshUVs.Add(new Vector2(1, 0));
				meshUVs.Add(new Vector2(0, 1));
				meshUVs.Add(new Vector2(1, 1));
			}

			mesh.vertices = meshVerts.array;
			mesh.normals = meshNormals.array;
			mesh.tangents = meshTangents.array;
			mesh.colors = meshColors.array;
			mesh.uv = meshUVs.array;
			mesh.triangles = meshTriangles.ToArray();
		}

		public int AddSkidMark (Vector3 pos, Vector3 normal, float intensity, int prevIndex)
		{
			return AddSkidMark(pos, normal, intensity, prevIndex, DefaultSkidmarkColor);
		}

		/// <summary>
		/// Returns the unwrapped index of the node it created or moved; the caller passes it back
		/// as prevIndex on its next call.
		/// </summary>
		public int AddSkidMark (Vector3 pos, Vector3 normal, float intensity, int prevIndex, Color color)
		{
			intensity = Mathf.Clamp01(intensity);

			int index;
			SkidmarkNode skidmarkToAdd;

			// While the node at prevIndex is not fixed, it is moved rather than replaced, so a
			// trail only gains nodes every minDistanceBetweenNodes. Example with 0.25 (squared
			// 0.0625): a point 0.2 from the predecessor (0.04) moves the open node, and one 0.3
			// away (0.09) fixes it.
			if (prevIndex >= 0 && !skidmarks[prevIndex % maxSkidmarkNodes].finalPos)
			{
				index = prevIndex;
				skidmarkToAdd = skidmarks[index % maxSkidmarkNodes];
			}
			else
			{
				// A new node takes slot numNodes modulo the buffer size, overwriting whatever
				// lived there one full buffer ago.
				index = numNodes;
				skidmarkToAdd = skidmarks[index % maxSkidmarkNodes];
				skidmarkToAdd.prevSkidmarkIndex = prevIndex;
				numNodes++;
			}

			skidmarkToAdd.pos = pos + normal * height;
			skidmarkToAdd.normal = normal;

			skidmarkToAdd.intensity = intensity;
			skidmarkToAdd.color = color;

			// The cross of the segment with the normal points sideways, and half the width goes to
			// each side. Example: travel along +Z on flat ground gives cross (-1,0,0), so with
			// width 0.05 posLeft is pos+(0.025,0,0).
			if (prevIndex >= 0)
			{
				int prevLogicalIndex = skidmarkToAdd.prevSkidmarkIndex;

				SkidmarkNode prevSkidmark = skidmarks[prevLogicalIndex % maxSkidmarkNodes];
				float size = (prevSkidmark.pos - skidmarkToAdd.pos).sqrMagnitude;

				skidmarkToAdd.finalPos = size >= minDistanceBetweenNodesSq;

				Vector3 cross = Vector3.Cross(skidmarkToAdd.pos - prevSkidmark.pos, normal).normalized;
				skidmarkToAdd.posLeft = skidmarkToAdd.pos - .5f * skidmarkWidth * cross;
				skidmarkToAdd.posRight = skidmarkToAdd.pos + .5f * skidmarkWidth * cross;
				skidmarkToAdd.tangent = new Vector4(cross.x, cross.y, cross.z, 1);

				// A trail's first node has no direction of its own, so its edges and tangent are
				// copied from the first segment that follows it.
				if (prevSkidmark.prevSkidmarkIndex == -1)
				{
					prevSkidmark.tangent = skidmarkToAdd.tangent;
					prevSkidmark.posLeft = prevSkidmark.pos - 0.5f * skidmarkWidth * cross;
					prevSkidmark.posRight = prevSkidmark.pos + 0.5f * skidmarkWidth * cross;
					skidmarks[prevLogicalIndex % maxSkidmarkNodes] = prevSkidmark;
				}
			}
			else
			{
				skidmarkToAdd.finalPos = true;
			}

			// SkidmarkNode is a struct and was copied out of the array, so the changes only stick
			// once it is written back.
			skidmarks[index % maxSkidmarkNodes] = skidmarkToAdd;

			// An index is also recorded when an existing node only moved, so its quad is rebuilt
			// too.
			dirtyNodes.Add(index);

			return index;
		}

		private void UpdateMeshWithMeshInfo ()
		{
			MeshFilter meshFilter = GetComponent(typeof(MeshFilter)) as MeshFilter;
			Mesh mesh = meshFilter.mesh;
			// MarkDynamic hints to Unity that this mesh is rewritten often.
			mesh.MarkDynamic();

			mesh.vertices = meshVerts.array;
			mesh.normals = meshNormals.array;
			mesh.tangents = meshTangents.array;
			mesh.colors = meshColors.array;
			mesh.uv = meshUVs.array;
			if (numNodes < maxSkidmarkNodes)
				mesh.triangles = meshTriangles.ToArray();
			else
				mesh.triangles = meshTriangles.array;

			mesh.RecalculateBounds();
		}

		/// <summary>
		/// Regenerates every quad in slot order, so quad i lands at vertices 4i to 4i+3, the same
		/// addresses UpdateDirtySkidmarkMesh writes to.
		/// </summary>
		private void RebuildSkidmarksMesh ()
		{
			MeshFilter meshFilter = GetComponent(typeof(MeshFilter)) as MeshFilter;
			Mesh mesh = meshFilter.mesh;

			// WARNING: indices on the tris must match the construction
			int numQuads = 0;

			meshVerts.Clear();
			meshNormals.Clear();
			meshTangents.Clear();
			meshColors.Clear();
			meshUVs.Clear();
			meshTriangles.Clear();

			int min = Mathf.Min(numNodes, maxSkidmarkNodes);
			for (int i = 0; i<min; ++i)
			{
				int prevIndex = i;
				if (skidmarks[i].prevSkidmarkIndex >= 0)
				{
					// A predecessor is used only if its index is newer than
					// numNodes-maxSkidmarkNodes. Otherwise the node joins itself, giving a
					// zero-area quad. Example with 1024 slots and numNodes 1500: predecessor 500
					// is used; predecessor 400 is not, because 400 is not greater than 476.
					if (skidmarks[i].prevSkidmarkIndex > (numNodes - maxSkidmarkNodes))
						prevIndex = skidmarks[i].prevSkidmarkIndex % maxSkidmarkNodes;
				}

				SkidmarkNode prevSkidmark = skidmarks[prevIndex];
				SkidmarkNode skidmark = skidmarks[i];

				meshVerts.Add(prevSkidmark.posLeft);
				meshVerts.Add(prevSkidmark.posRight);
				meshVerts.Add(skidmark.posLeft);
				meshVerts.Add(skidmark.posRight);

				meshNormals.Add(prevSkidmark.normal);
				meshNormals.Add(prevSkidmark.normal);
				meshNormals.Add(skidmark.normal);
				meshNormals.Add(skidmark.normal);

				meshTangents.Add(prevSkidmark.tangent);
				meshTangents.Add(prevSkidmark.tangent);
				meshTangents.Add(skidmark.tangent);
				meshTangents.Add(skidmark.tangent);

				// RGB comes from the node's color and alpha carries its intensity, so fading is
				// done through vertex alpha.
				meshColors.Add(new Color(prevSkidmark.color.r, prevSkidmark.color.g, prevSkidmark.color.b, prevSkidmark.intensity));
				meshColors.Add(new Color(prevSkidmark.color.r, prevSkidmark.color.g, prevSkidmark.color.b, prevSkidmark.intensity));
				meshColors.Add(new Color(skidmark.color.r, skidmark.color.g, skidmark.color.b, skidmark.intensity));
				meshColors.Add(new Color(skidmark.color.r, skidmark.color.g, skidmark.color.b, skidmark.intensity));

				// Two triangles, (0,1,2) and (2,1,3), share the edge from vertex 1 to vertex 2 and
				// together cover the quad.
				meshTriangles.Add(numQuads * 4 + 0);		// tri 1 - SE
				meshTriangles.Add(numQuads * 4 + 1);
				meshTriangles.Add(numQuads * 4 + 2);

				meshTriangles.Add(numQuads * 4 + 2);		// tri 2 - NW
				meshTriangles.Add(numQuads * 4 + 1);
				meshTriangles.Add(numQuads * 4 + 3);

				numQuads++;
			}

			mesh.vertices = meshVerts.InternalArray;
			mesh.normals = meshNormals.InternalArray;
			mesh.tangents = meshTangents.InternalArray;
			mesh.colors = meshColors.InternalArray;
			if (numNodes < maxSkidmarkNodes)
				mesh.triangles = meshTriangles.ToArray();
			else
				mesh.triangles = meshTriangles.InternalArray;
		}

		/// <summary>
		/// Rewrites only the dirty quads in place. Example with 1024 slots: dirty index 1030 maps
		/// to slot 6, vertices 24 to 27 and triangle entries 36 to 41.
		/// </summary>
		private void UpdateDirtySkidmarkMesh ()
		{
			MeshFilter meshFilter = GetComponent(typeof(MeshFilter)) as MeshFilter;
			Mesh mesh = meshFilter.mesh;
			mesh.MarkDynamic();

			// WARNING: indices on the tris must match the construction

			for (int i = 0; i < dirtyNodes.Count; ++i)
			{
				int index = dirtyNodes[i] % maxSkidmarkNodes;
				int v = 4 * index;
				int endV = v + 4;
				// When a slot past the current store length is used for the first time, all stores
				// are resized to end at that quad.
				if (meshVerts.Count < endV)
				{
					meshVerts.Resize(endV);
					meshUVs.Resize(endV);
					meshNormals.Resize(endV);
					meshTangents.Resize(endV);
					meshColors.Resize(endV);

					int endTris = 6 * (index + 1);
					meshTriangles.Resize(endTris);
				}

				int prevIndex = index;
				if (skidmarks[index].prevSkidmarkIndex >= 0)
				{
					if (skidmarks[index].prevSkidmarkIndex > (numNodes - maxSkidmarkNodes))
						prevIndex = skidmarks[index].prevSkidmarkIndex % maxSkidmarkNodes;
				}

				SkidmarkNode prevSkidmark = skidmarks[prevIndex];
				SkidmarkNode skidmark = skidmarks[index];

				meshVerts[v + 0] = prevSkidmark.posLeft;
				meshVerts[v + 1] = prevSkidmark.posRight;
				meshVerts[v + 2] = skidmark.posLeft;
				meshVerts[v + 3] = skidmark.posRight;

				meshNormals[v + 0] = prevSkidmark.normal;
				meshNormals[v + 1] = prevSkidmark.normal;
				meshNormals[v + 2] = skidmark.normal;
				meshNormals[v + 3] = skidmark.normal;

				meshTangents[v + 0] = prevSkidmark.tangent;
				meshTangents[v + 1] = prevSkidmark.tangent;
				meshTangents[v + 2] = skidmark.tangent;
				meshTangents[v + 3] = skidmark.tangent;

				meshColors[v + 0] = new Color(prevSkidmark.color.r, prevSkidmark.color.g, prevSkidmark.color.b, prevSkidmark.intensity);
				meshColors[v + 1] = new Color(prevSkidmark.color.r, prevSkidmark.color.g, prevSkidmark.color.b, prevSkidmark.intensity);

				meshColors[v + 2] = new Color(skidmark.color.r, skidmark.color.g, skidmark.color.b, skidmark.intensity);
				meshColors[v + 3] = new Color(skidmark.color.r, skidmark.color.g, skidmark.color.b, skidmark.intensity);

				int currentTrisId = 6 * index;
				meshTriangles[currentTrisId + 0] = v;		
				meshTriangles[currentTrisId + 1] = v + 1;
				meshTriangles[currentTrisId + 2] = v + 2;

				meshTriangles[currentTrisId + 3] = v + 2;		
				meshTriangles[currentTrisId + 4] = v + 1;
				meshTriangles[currentTrisId + 5] = v + 3;
			}

			mesh.vertices = meshVerts.InternalArray;
			mesh.normals = meshNormals.InternalArray;
			mesh.tangents = meshTangents.InternalArray;
			mesh.colors = meshColors.InternalArray;
			if (numNodes < maxSkidmarkNodes)
				mesh.triangles = meshTriangles.ToArray();
			else
				mesh.triangles = meshTriangles.InternalArray;

			// Bounds are recomputed because quads can appear anywhere the car drives; Unity culls
			// the renderer by these bounds.
			mesh.RecalculateBounds();
		}
	}
}
