/*
 * Full-screen fade and pixelation effects run from a singleton component that owns a dedicated
 * camera and a screen-covering quad. Create builds that camera object, builds the quad and
 * material, and hides everything through Reset; Start later drops duplicate instances and reuses
 * the quad it finds among the children. Each Start or Fade call sets a target, a duration and a
 * callback, zeroes the timer and enters a transitioning state. Update advances the timer with
 * unscaled time until the duration is reached, then switches to a resting state and fires the
 * callback once. Fades work by changing the alpha of the quad's material and vertex colours;
 * pixelation is applied in OnRenderImage by shrinking and re-enlarging the camera image.
 */
using UnityEngine;

namespace Shared.Render
{
    public class FadeEffect : MonoBehaviour
    {
        public enum State : int
        {
            Invisible,
            FadingToColor,
            FullColor,
            FadingFromColor,
            /// <summary>
            /// Pixelizing, FullyPixelized and Depixelizing are the three states in which
            /// OnRenderImage pixelates the image.
            /// </summary>
            Pixelizing,
            FullyPixelized,
            Depixelizing,
            Count,
        }

        /// <summary>
        /// Easing curve applied to the normalized time before the pixel size is interpolated.
        /// </summary>
        public Maths.InterpolationType pixelizationInterpType = Maths.InterpolationType.Exp2;

        private static FadeEffect instance;
        public static FadeEffect Instance
        {
            get
            {
                // The first access creates the effect object, so callers never receive null.
                if (instance == null)
                {
                    Create();
                }
                return instance;
            }
        }

        // Camera used to create the effect on screen
        private Camera cam;
        private Renderer quadRenderer;
        private Mesh mesh;
        private Material fadeMat;

        // Current state of the effect
        private State state = State.Invisible;
        // Timer to control the state
        private float timer = 0f;

        // Effect values
        private Color fadeCol = new Color(0, 0, 0);
        private float duration = 1f;
        /// <summary>
        /// Pixel size reached at the end of pixelization and the starting size for depixelization.
        /// </summary>
        private int pixelSizeTarget = 256;
        /// <summary>
        /// Block size in screen pixels that OnRenderImage divides the source resolution by.
        /// </summary>
        private int pixelSize = 16;

        // Called when we finish fading or pixelizing
        private FadeFinishedDelegate fadeFinishedCallback;

        // Colors for the vertices, allocated to avoid doing it every frame
        private Color[] cols = new Color[4];

        public State CurrState { get { return state; } }

        public float Timer { get { return timer; } }

        public static FadeEffect Create()
        {
            if (instance == null)
            {
                GameObject go = new GameObject("Fade Effect");
                go.AddComponent<Camera>();
                // The effect camera sits far below the scene and only renders the TransparentFX
                // layer, so it sees the quad and not the level.
                go.transform.position = new Vector3(0, -100, 0);
                go.layer = LayerMask.NameToLayer("TransparentFX");
                instance = go.AddComponent<FadeEffect>();
                // The objects must exist before Reset, which disables the camera and the quad
                // renderer.
                instance.CreateFadeEffectObjects();
                instance.Reset();
            }

            return instance;
        }

        void Start()
        {
            // A second FadeEffect removes its whole GameObject so that only one effect camera
            // stays alive.
            if (instance != null && instance != this)
            {
                Object.Destroy(gameObject);
                return;
            }

            instance = this;
            DontDestroyOnLoad(gameObject);
            cam = this.GetComponent<Camera>();
            // Reusing a quad already among the children makes the later CreateFadeEffectObjects
            // call skip building another one.
            quadRenderer = GetComponentInChildren<Renderer>();
            if (quadRenderer != null)
            {
                fadeMat = quadRenderer.material;
                mesh = quadRenderer.GetComponent<MeshFilter>().mesh;
            }
            CreateFadeEffectObjects();
        }

        void Update()
        {
            // Unscaled time lets fades continue while the game's time scale is 0.
            float dt = Time.unscaledDeltaTime;
            switch (this.state)
            {
                case State.FadingFromColor:
                    UpdateFadingFromColor(dt);
                    break;
                case State.FadingToColor:
                    UpdateFadingToColor(dt);
                    break;
                case State.Pixelizing:
                    UpdatePixelizing(dt);
                    break;
                case State.Depixelizing:
                    UpdateDepixelizing(dt);
                    break;
                default:
                    // do nothing!
                    break;
            }
        }

        void OnRenderImage(RenderTexture src, RenderTexture dest)
        {
            if (this.state == State.Pixelizing || this.state == State.Depixelizing || this.state == State.FullyPixelized)
            {
                // For example, a 1920x1080 source with pixelSize 16 gives a 120x67 target; Max
                // keeps each side at least 1.
                int width = Mathf.Max(1, src.width / this.pixelSize);
                int height = Mathf.Max(1, src.height / this.pixelSize);

                RenderTexture tempRT = RenderTexture.GetTemporary(width, height);

                // The image is first shrunk into the small temporary texture.
                Graphics.Blit(src, tempRT);

                // Point filtering is set before enlarging, so each small texel becomes a
                // hard-edged block instead of a blur.
                tempRT.filterMode = FilterMode.Point;

                Graphics.Blit(tempRT, dest);

                // The temporary texture goes back to Unity's pool every frame, so nothing piles
                // up.
                RenderTexture.ReleaseTemporary(tempRT);
            }
            else
            {
                Graphics.Blit(src, dest);
            }
        }

        //----------------------------------------------------------------

        public void Reset()
        {
            this.state = State.Invisible;
            this.timer = 0f;

            // Deactivate the camera and the quad (that will always be there facing the camera)
            cam.enabled = false;
            // Both fields must already be set, because Reset is called right after the objects are
            // created.
            quadRenderer.enabled = false;
        }

        public void FadeToBlack(float duration, FadeFinishedDelegate finishCallback)
        {
            this.FadeToColor(new Color(0, 0, 0), duration, finishCallback);
        }

        public void FadeToColor(Color col, float duration, FadeFinishedDelegate finishCallback)
        {
            this.fadeCol = col;

            // Activate the camera and the quad
            this.duration = duration;
            this.fadeFinishedCallback = finishCallback;
            this.state = State.FadingToColor;
            this.timer = 0f;
            cam.enabled = true;
            quadRenderer.enabled = true;

            // Fading to a colour starts fully transparent, so the first frame does not flash the
            // colour.
            Color wantedCol = new Color(col.r, col.g, col.b, 0f);
            this.fadeMat.color = wantedCol;
            for (int i = 0; i < 4; ++i)
                this.cols[i] = wantedCol;
            this.mesh.colors = this.cols;
        }

        public void FadeFromBlack(float duration, FadeFinishedDelegate finishCallback)
        {
            this.FadeFromColor(new Color(0, 0, 0), duration, finishCallback);
        }

        public void FadeFromColor(Color col, float duration, FadeFinishedDelegate finishCallback)
        {
            this.fadeCol = col;

            // Activate the camera and the quad
            this.duration = duration;
            this.fadeFinishedCallback = finishCallback;
            this.state = State.FadingFromColor;
            this.timer = 0f;
            cam.enabled = true;
            quadRenderer.enabled = true;

            // Fading from a colour starts fully opaque and clears from there.
            Color wantedCol = new Color(col.r, col.g, col.b, 1f);
            this.fadeMat.color = wantedCol;
            for (int i = 0; i < 4; ++i)
                this.cols[i] = wantedCol;
            this.mesh.colors = this.cols;
        }

        public void StartPixelization(int targetPixelSize, float duration, FadeFinishedDelegate finishCallback)
        {
            this.pixelSizeTarget = targetPixelSize;

            // Activate the camera and the quad
            this.duration = duration;
            this.fadeFinishedCallback = finishCallback;
            this.state = State.Pixelizing;
            this.timer = 0f;
            cam.enabled = true;
            // Pixelation needs only the camera's image effect, so the quad stays hidden.
            quadRenderer.enabled = false;

            // The effect starts unpixelated at 1, and the first Update moves it to the
            // interpolated size starting from 2.
            this.pixelSize = 1;
        }

        public void StartDepixelization(int targetPixelSize, float duration, FadeFinishedDelegate finishCallback)
        {
            this.pixelSizeTarget = targetPixelSize;

            // Activate the camera and the quad
            this.duration = duration;
            this.fadeFinishedCallback = finishCallback;
            this.state = State.Depixelizing;
            this.timer = 0f;
            cam.enabled = true;
            quadRenderer.enabled = false;

            // Depixelization starts at the coarsest size, so the first rendered frame is already
            // fully blocky.
            this.pixelSize = targetPixelSize;
        }

        //----------------------------------------------------------------

        void UpdateFadingToColor(float dt)
        {
            timer += dt;
            // For example, with duration 2 and timer 0.5, t is 0.25 and the colour is drawn at 25%
            // alpha; a duration of 0 ends on the first frame with positive dt.
            float t = Mathf.Clamp01(timer / this.duration);

            Color col = this.fadeCol;
            col.a = t;
            this.fadeMat.color = col;

            for (int i = 0; i < 4; ++i)
                this.cols[i] = col;
            this.mesh.colors = this.cols;

            if (timer >= this.duration)
            {
                // FullColor keeps the camera and the quad on, so the screen stays covered until a
                // fade-from or Reset.
                this.state = State.FullColor;
                this.timer = 0f;
                fadeMat.color = col;
                cam.enabled = true;
                quadRenderer.enabled = true;

                // Invoke the OnFinished callback
                FadeFinishedDelegate callback = this.fadeFinishedCallback;
                this.fadeFinishedCallback = null;
                if (callback != null)
                {
                    callback(this);
                }
            }
        }

        void UpdateFadingFromColor(float dt)
        {
            timer += dt;
            // Alpha goes from 1 to 0; for example, with duration 1 and timer 0.25, alpha is 0.75.
            float t = 1f - Mathf.Clamp01(timer / this.duration);

            Color col = this.fadeCol;
            col.a = t;
            this.fadeMat.color = col;

            for (int i = 0; i < 4; ++i)
                this.cols[i] = col;
            this.mesh.colors = this.cols;

            if (timer >= this.duration)
            {
                // At the end everything is hidden again, which matches the state that Reset
                // leaves.
                this.state = State.Invisible;
                this.timer = 0f;
                fadeMat.color = new Color(0, 0, 0, 0f);
                cam.enabled = false;
                quadRenderer.enabled = false;

                // Invoke the OnFinished callback
                FadeFinishedDelegate callback = this.fadeFinishedCallback;
                this.fadeFinishedCallback = null;
                if (callback != null)
                {
                    callback(this);
                }
            }
        }

        void UpdatePixelizing(float dt)
        {
            timer += dt;
            float t = Mathf.Clamp01(timer / this.duration);
            t = Maths.BasicInterpolation.Interpolate(this.pixelizationInterpType, t);
            // The size runs from 2 to the target; for example, with target 16 and an eased t of
            // 0.5, Lerp gives 9.
            this.pixelSize = Mathf.RoundToInt(Mathf.Lerp(2, this.pixelSizeTarget, t));

            if (timer >= this.duration)
            {
                // FullyPixelized keeps the camera on, so OnRenderImage keeps pixelating at the
                // last size.
                this.state = State.FullyPixelized;
                this.timer = 0f;
                cam.enabled = true;
                quadRenderer.enabled = false;

                // Invoke the OnFinished callback
                FadeFinishedDelegate callback = this.fadeFinishedCallback;
                this.fadeFinishedCallback = null;
                if (callback != null)
                {
                    callback(this);
                }
            }
        }

        void UpdateDepixelizing(float dt)
        {
            timer += dt;
            // t runs from 1 down to 0, so the size shrinks from the target back toward 2.
            float t = 1f - Mathf.Clamp01(timer / this.duration);
            t = Maths.BasicInterpolation.Interpolate(this.pixelizationInterpType, t);
            this.pixelSize = Mathf.RoundToInt(Mathf.Lerp(2, this.pixelSizeTarget, t));

            if (timer >= this.duration)
            {
                // Back to Invisible, so OnRenderImage stops pixelating and passes the image
                // through unchanged.
                this.state = State.Invisible;
                this.timer = 0f;
                cam.enabled = false;
                quadRenderer.enabled = false;

                // Invoke the OnFinished callback
                FadeFinishedDelegate callback = this.fadeFinishedCallback;
                this.fadeFinishedCallback = null;
                if (callback != null)
                {
                    callback(this);
                }
            }
        }

        //----------------------------------------------------------------

        void CreateFadeEffectObjects()
        {
            // Try first to retrieve the camera component
            this.cam = this.gameObject.GetComponent<Camera>();
            if (this.cam == null)
            {
                // If it doesn't exist, simply add it. Should never happen anyway...
                this.cam = this.gameObject.AddComponent<Camera>();
            }
            // Configure the camera, ignoring whatever config it might came assigned
            ConfigureCamera();

            // Change the main material for a material we'll use for the fade effect
            if (this.quadRenderer == null)
            {
                // Create camera quad, which will be used for the effect
                GameObject cameraQuad = new GameObject("EffectQuad");
                cameraQuad.transform.parent = transform;
                cameraQuad.transform.localPosition = new Vector3(0, 0, 0);
                cameraQuad.transform.localRotation = Quaternion.identity;
                cameraQuad.transform.localScale = new Vector3(1, 1, 1);
                // The quad must be on the same layer as the camera's culling mask, or the camera
                // will not draw it.
                cameraQuad.layer = LayerMask.NameToLayer("TransparentFX");

                // Create renderer now and let's hope that the order in which
                // this happens means that it won't fuck up the cast holes...
                CreateEffectRenderer(cameraQuad, 2 * cam.orthographicSize);
            }
        }

        void ConfigureCamera()
        {
            if (cam != null)
            {
                // Clearing only depth keeps what earlier cameras drew, and depth 100 makes this
                // camera draw after them.
                cam.clearFlags = CameraClearFlags.Depth;
                cam.cullingMask = LayerMask.GetMask("TransparentFX");
                cam.orthographic = true;
                cam.orthographicSize = 1;
                // The near and far planes span -1 to 1 around the camera, so the quad at local z =
                // 0 falls inside them.
                cam.nearClipPlane = -1;
                cam.farClipPlane = 1;
                cam.depth = 100;
                cam.useOcclusionCulling = false;
            }
        }

        void CreateEffectRenderer(GameObject quadObj, float size)
        {
            MeshFilter filter = quadObj.AddComponent<MeshFilter>();
            MeshRenderer meshRenderer = quadObj.AddComponent<MeshRenderer>();

            // Create mesh to hold the render image
            mesh = new Mesh();
            mesh.name = "Fade Effect Mesh";
            filter.mesh = mesh;

            // Generate mesh data
            Vector3[] newVertices = new Vector3[4];
            Vector3[] newNormals = new Vector3[4];
            Vector2[] newUV = new Vector2[4];
            cols = new Color[4];
            
            int[] tri = new int[6];

            // Setup the mesh so it occupies the whole screen
            newVertices[0] = new Vector3(-size, -size, 0);
            newVertices[1] = new Vector3(size, -size, 0);
            newVertices[2] = new Vector3(size, size, 0);
            newVertices[3] = new Vector3(-size, size, 0);

            newUV[0] = new Vector2(0, 0);
            newUV[1] = new Vector2(1, 0);
            newUV[2] = new Vector2(1, 1);
            newUV[3] = new Vector2(0, 1);

            // Two triangles sharing the diagonal from vertex 0 to vertex 2 make up the quad.
            tri[0] = 0;
            tri[1] = 1;
            tri[2] = 2;
            tri[3] = 0;
            tri[4] = 2;
            tri[5] = 3;

            // Set up color and lit to facing camera always
            for (int i = 0; i < 4; ++i)
            {
                // Vertex colours start as opaque white and are overwritten by the fade colour when
                // a fade starts.
                this.cols[i] = new Color(1, 1, 1);
                newNormals[i] = new Vector3(0, 0, 1);
            }

            // Assign generated data to the mesh
            mesh.vertices = newVertices;
            mesh.normals = newNormals;
            mesh.uv = newUV;
            mesh.colors = cols;
            mesh.triangles = tri;

            mesh.RecalculateBounds();
            mesh.RecalculateNormals();

            // Apply mesh to the mesh filter
            filter.mesh = mesh;


            // Create material
            Shader shader = Shader.Find("Unlit/Color Alpha");

            if (shader == null)
            {
                // A second shader name is tried when the first one is not found.
                shader = Shader.Find("Unlit/ColorAlpha2");
            }

            fadeMat = new Material(shader);
            meshRenderer.material = fadeMat;
            this.quadRenderer = meshRenderer;
        }
    }
}
