/*
 * Projects a quad under the car onto the Ground layer each frame, so it reads as a soft shadow.
 * Start builds the mesh and material once; after that, Update asks CalculateAlphaFromCamera for an
 * overall strength and hands it to UpdateGeometry. UpdateGeometry casts a ray down from each
 * corner, places that vertex just above the hit and fades its colour with the hit distance. The
 * verts and colors arrays are shared by both steps and rewritten in place.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Shared.Vehicle
{
    /// <summary>
    /// Script that implements a fake shadow of the car inside a cheap mesh placed on the ground.
    /// Goes together with the FakeCarShadow shader, which adds a slightly different shadow per corner of the mesh,
    /// to emulate the position of the wheels of the cars.
    /// </summary>
    [RequireComponent(typeof(MeshRenderer))]
    [RequireComponent(typeof(MeshFilter))]
    public class FakeCarShadow : MonoBehaviour
    {
        #region Fields
        // Params
        public Vector3 carExtents = new Vector3(1f, 0.75f, 2.25f);
        /// <summary>
        /// Height added above each ray hit so the quad sits just over the ground surface.
        /// </summary>
        public float posAboveGround = 0.05f;
        /// <summary>
        /// Hits at or closer than this give a corner full colour; farther hits fade linearly to 0
        /// at maxDistance.
        /// </summary>
        public float minDistanceForFullOpacity = 2f;
        /// <summary>
        /// Also the ray length, and how far below the corner a vertex is dropped when its ray hits
        /// nothing.
        /// </summary>
        public float maxDistance = 5f;
        public float distFromCameraToStartFading = 50f;
        public float distFromCameraToDeactivate = 100f;
        
        // Mesh container
        private Vector3[] verts = new Vector3[4];
        private Vector3[] normals = new Vector3[4];
        private Vector4[] tangents = new Vector4[4];
        private Color[] colors = new Color[4];
        private Vector2[] uvs = new Vector2[4];
        /// <summary>
        /// Two triangles, 0-1-2 and 2-1-3, which share the 1-2 diagonal and together cover the
        /// quad.
        /// </summary>
        private int[] indexes = new int[] { 0, 1, 2, 2, 1, 3 };

        // Cached
        private Car car;
        /// <summary>
        /// Layer index; UpdateGeometry turns it into a one-bit mask so the rays only hit this
        /// layer.
        /// </summary>
        private int groundLayer;
        #endregion

        #region Properties
        public Car Car { get { return car; } set { car = value; } }
        #endregion

        #region Methods
        // Use this for initialization
        private void Start()
        {
            groundLayer = LayerMask.NameToLayer("Ground");
            GenerateGeometry();
            GetComponent<Renderer>().shadowCastingMode = ShadowCastingMode.Off;
            GetComponent<Renderer>().receiveShadows = false;
        }

        // Update is called once per frame
        private void Update()
        {
            // Until Car is assigned through the property, the quad is never updated and keeps its
            // last shape.
            if (car != null)
            {
                // Changes depending on the camera distance
                float strength = CalculateAlphaFromCamera();

                UpdateGeometry(strength);
            }
        }

        private void GenerateGeometry()
        {
            Mesh mesh = GetComponent<MeshFilter>().mesh;
            verts[0] = new Vector3(-carExtents.x, 0f, -carExtents.z);
            verts[1] = new Vector3(carExtents.x, 0f, -carExtents.z);
            verts[2] = new Vector3(-carExtents.x, 0f, carExtents.z);
            verts[3] = new Vector3(carExtents.x, 0f, carExtents.z);
            normals[0] = new Vector3(0f, 1f, 0f);
            normals[1] = new Vector3(0f, 1f, 0f);
            normals[2] = new Vector3(0f, 1f, 0f);
            normals[3] = new Vector3(0f, 1f, 0f);
            tangents[0] = new Vector4(1f, 0f, 1f, 0f);
            tangents[1] = new Vector4(-1f, 0f, 1f, 0f);
            tangents[2] = new Vector4(1f, 0f, -1f, 0f);
            tangents[3] = new Vector4(-1f, 0f, -1f, 0f);
            colors[0] = new Color(1f, 1f, 1f, 1f);
            colors[1] = new Color(1f, 1f, 1f, 1f);
            colors[2] = new Color(1f, 1f, 1f, 1f);
            colors[3] = new Color(1f, 1f, 1f, 1f);
            uvs[0] = new Vector2(0f, 0f);
            uvs[1] = new Vector2(1f, 0f);
            uvs[2] = new Vector2(0f, 1f);
            uvs[3] = new Vector2(1f, 1f);
            mesh.vertices = verts;
            mesh.normals = normals;
            mesh.tangents = tangents;
            mesh.colors = colors;
            mesh.uv = uvs;
            mesh.triangles = indexes;
            // The box is built from the two opposite corners.
            mesh.bounds = new Bounds(0.5f * (verts[0] + verts[3]), verts[3] - verts[0]);

            // The material is created here in code, with the shadow texture loaded from Resources;
            // UpdateGeometry later sets its alpha to the strength.
            Material mat = new Material(Shader.Find("Transparent/TextureColor"));
            mat.color = Color.white;
            mat.mainTexture = Resources.Load("Cars/car_shadow") as Texture2D;
            GetComponent<Renderer>().material = mat;

            // Hints that the vertices and colours will be rewritten every frame.
            mesh.MarkDynamic();
        }

        private void UpdateGeometry(float strength)
        {
            // Only an exact 0 hides the renderer; any small positive strength still draws.
            if (strength == 0f)
            {
                GetComponent<Renderer>().enabled = false;
                return;
            }
            else
            {
                GetComponent<Renderer>().enabled = true;
            }

            int layerMask = 1 << groundLayer;
            for (int i = 0; i < car.Wheels.Length; ++i)
            {
                // Wheel index picks a corner: 0 is (-x, +z), 1 is (+x, +z), 2 is (-x, -z) and 3 is
                // (+x, -z).
                float xFactor = (i % 2 == 1) ? 1f : -1f;
                float zFactor = ((i / 2) == 1) ? -1f : 1f;

                // Create ray downwards 
                Vector3 objPos = new Vector3(xFactor * carExtents.x, carExtents.y, zFactor * carExtents.z);
                Vector3 pos = transform.TransformPoint(objPos);
                RaycastHit hit;
                Vector3 newPointPos;
                float colValue;
                // The ray starts carExtents.y above the quad's local origin and points straight
                // down in world space.
                if (Physics.Raycast(pos, new Vector3(0f, -1f, 0f), out hit, maxDistance, layerMask))
                {
                    // With the defaults 2 and 5, a hit at distance 3.5 gives 1 - 0.5 = 0.5.
                    colValue = 1f - Mathf.Clamp01((hit.distance - minDistanceForFullOpacity) / (maxDistance - minDistanceForFullOpacity));
                    newPointPos = new Vector3(hit.point.x, hit.point.y + posAboveGround, hit.point.z);
                }
                else
                {
                    // No ground below, so the corner goes fully dark and transparent.
                    newPointPos = pos + new Vector3(0f, -maxDistance, 0f);
                    colValue = 0f;
                }

                // Hit points are in world space, but mesh vertices must be in this object's local
                // space.
                verts[i] = transform.InverseTransformPoint(newPointPos);
                colors[i] = new Color(colValue, colValue, colValue, colValue);
            }
            Mesh mesh = GetComponent<MeshFilter>().mesh;
            mesh.vertices = verts;
            mesh.colors = colors;
            GetComponent<Renderer>().material.color = new Color(1f, 1f, 1f, strength);
        }

        /// <summary>
        /// Derived classes can override this; the base value 1 keeps the shadow at full strength.
        /// </summary>
        protected virtual float CalculateAlphaFromCamera()
        {
            return 1f;
        }
        #endregion
    }
}
