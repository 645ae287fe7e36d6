using UnityEngine;
using System.Collections.Generic;

namespace Shared.Vehicle
{
	/// <summary>
	/// Draws all registered wheels as one skinned mesh. Each wheel becomes a bone that copies its
	/// graphic's transform every frame, and the wheel's own renderer is disabled.
	/// </summary>
	public class WheelsRenderer : MonoBehaviour {
		
		public Material mat;
		
		List<Wheel> wheels = new System.Collections.Generic.List<Wheel>(32);
		bool initialized = false;
		
		MeshFilter meshFilter;
		Mesh mesh;
		SkinnedMeshRenderer renderComp;
		Transform[] bones;
		Vector3[] vertices;
		Vector3[] normals;
		Vector2[] uvs;
		Color[] cols;
		int[] indices;
		
		
		void Awake ()
		{
			ObjectTracker.RegisterObject<WheelsRenderer> (this);
		}
		
		
		void OnDestroy ()
		{
			ObjectTracker.UnregisterObject<WheelsRenderer> (this);
		}
		
		
		// Use this for initialization
		void Start () 
		{
			if (!initialized)
				Init ();
		}
		
		
		// Update is called once per frame
		void Update () 
		{
			// The mesh is built once, on the first frame that has wheels. Wheels registered after
			// that are not added to it, and before it there are no bones to move.
			if (wheels.Count > 0 && vertices == null)
				GenerateWheelsMesh ();
			else if (bones == null)
				return;
			
			// update the wheels transforms
			for (int i = 0; i < bones.Length - 1; i++)
			{
				Renderer wr = wheels[i].wheelGraphic.GetComponentInChildren<Renderer>();
				if (wr != null)
				{
					Transform wt = wr.transform;
					Vector3 pos = wt.position;
					
					// Bone 0 is the vehicle root, so wheel i drives bone i + 1.
					bones [i + 1].position = pos;
					bones [i + 1].rotation = wt.rotation;
				}
				else
				{
					//put out of sight until a wheel graphic is registered to be renderered
					bones [i + 1].position = new Vector3(0f, -500f, 0f);
				}
			}
		}
		
		
		public void RegisterWheel(Wheel w)
		{
			if (!initialized)
				Init ();
			
			Renderer wr = w.wheelGraphic.GetComponentInChildren<Renderer>();
			// Only wheels already using mat's shader and main texture are merged, because the
			// combined mesh draws with mat alone.
			if (wr != null && 
					wr.sharedMaterial.shader == mat.shader &&
					wr.sharedMaterial.mainTexture == mat.mainTexture) {

				wheels.Add (w);
			}
		}
		
		
		void Init()
		{
			if (initialized)
				return;
			
			meshFilter = GetComponent<MeshFilter>();
			if(meshFilter == null)			
				meshFilter = gameObject.AddComponent<MeshFilter> ();
			
			renderComp = GetComponent<SkinnedMeshRenderer>();
			if (renderComp == null)
				renderComp = gameObject.AddComponent<SkinnedMeshRenderer>();

			mesh = meshFilter.mesh;
		}
		
		
		void GenerateWheelsMesh()
		{
			int vertCount = 0;
			int indicesCount = 0;
			
			//count mesh complexity (triangle count) for the array allocations
			bones = new Transform[wheels.Count + 1];
			bones[0] = transform;
			for (int i = 0; i < wheels.Count; i++)
			{
				MeshFilter wmf = wheels [i].wheelGraphic.GetComponentInChildren<MeshFilter>();
				Transform wt = wmf != null ? wmf.transform : wheels [i].wheelGraphic.transform;
				
				//instantiate bone for this wheel
				GameObject bone = new GameObject("Bone" + (i+1).ToString());
				bone.transform.parent = transform;
				bone.transform.position = wt.position;
				bone.transform.rotation = wt.rotation;
				bone.transform.localScale = new Vector3(1, 1, 1);
				bones[i + 1] = bone.transform;
				
				Renderer wr = wt.GetComponentInChildren<Renderer>();
				
				if (wmf != null)
				{
					Mesh wm = wmf.sharedMesh;
					vertCount += wm.vertices.Length;
					indicesCount += wm.triangles.Length;
					wr.enabled = false;
				}
			}
			
			//create the mesh arrays
			BoneWeight[] boneWeights = new BoneWeight[vertCount];
			Matrix4x4[] bindPoses = new Matrix4x4[wheels.Count + 1];
			vertices = new Vector3[vertCount];
			normals = new Vector3[vertCount];
			uvs = new Vector2[vertCount];
			cols = new Color[vertCount];
			indices = new int[indicesCount];
			
			//base mesh pivot (vehicle root)
			bindPoses[0] = bones[0].worldToLocalMatrix * transform.localToWorldMatrix;
			
			int vacum = 0;
			int iacum = 0;
			for (int i = 0; i < wheels.Count; i++)
			{
				Transform wt = wheels [i].wheelGraphic.transform;
				MeshFilter wmf = wt.GetComponentInChildren<MeshFilter>();
				if (wmf == null)
					continue;
				
				Mesh wm = wmf.sharedMesh;
				
				// Scale is baked into the vertices because the bones are created with unit local
				// scale. Wheels turned 180 degrees about Y are mirrored on Z, and a mirrored wheel
				// reads its triangles backwards to keep their winding.
				Vector3 scale = wt.localScale;
				if(Mathf.Abs(wt.localEulerAngles.y - 180f) < 0.1f) {//hack to flip backward wheels meshes geometry
					scale.z = -scale.z;
				}
				
				// With identity bind poses, vertices are taken as already in the bone's own space,
				// so the bone's world matrix alone places them.
				bindPoses[i+1] = Matrix4x4.identity;
				
				Vector3[] vs = wm.vertices;
				Vector3[] ns = wm.normals;
				Vector2[]	us = wm.uv;
				Color[] cs = wm.colors;
				int[] ts = wm.triangles;
				
				for (int vid = 0; vid < wm.vertexCount; vid++)
				{
					vertices[vacum + vid] = new Vector3(vs[vid].x * scale.x, vs[vid].y * scale.y, vs[vid].z * scale.z);
					boneWeights[vacum + vid].weight0 = 1.0f;
					boneWeights[vacum + vid].boneIndex0 = i + 1;
					
					if (ns.Length > vid)
						normals[vacum + vid] = new Vector3(ns[vid].x * scale.x, ns[vid].y * scale.y, ns[vid].z * scale.z);
					else
						normals[vacum + vid] = new Vector3(0, 0, 1);
					
					if (us.Length > vid)
						uvs[vacum + vid] = us[vid];
					else
						uvs[vacum + vid] = new Vector2(0, 0);
					
					if (cs.Length > vid)
						cols[vacum + vid] = cs[vid];
					else
						cols[vacum + vid] = Color.white;
				}
				
				for (int tid = 0; tid < ts.Length; tid++)
				{
					// Each wheel's triangles index its own vertices, so they are shifted by the
					// count of vertices already written.
					indices [iacum + tid] = vacum + ts [scale.x * scale.y * scale.z < 0f ? ts.Length - 1 - tid : tid];
				}
				
				vacum += vs.Length;
				iacum += ts.Length;
			}
			
			//ok, finally set all information about the wheels mesh and its juicy animation bones
			mesh.vertices = vertices;
			mesh.uv = uvs;
			mesh.colors = cols;
			mesh.triangles = indices;
			mesh.normals = normals;
			mesh.bindposes = bindPoses;
			mesh.boneWeights = boneWeights;
			mesh.RecalculateBounds();
			
			// Fixed large bounds stop the renderer from being culled as the bones move.
			renderComp.localBounds = new Bounds(new Vector3(0, 0, 0), new Vector3(1000, 1000, 1000));
			renderComp.bones = bones;
			renderComp.sharedMesh = mesh;
			renderComp.rootBone = bones[0];
			renderComp.material = mat;
			renderComp.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
		}
	}
}
