using UnityEngine;

namespace Shared.Vehicle
{
    /// <summary>
    /// Script fake exhaust fire effects. Supports changing the color.
    /// Must setup the materials accordingly to concatenate a small "flash" to the exhaust.
    /// </summary>
    public class ExhaustFireFX : MonoBehaviour
    {
        #region Fields
        /// <summary>
        /// The parent transform of the FX. The FX are placed in a single object that is scaled around a sin function.
        /// The FX are placed as children of this object so that only the parent object must be scaled
        /// </summary>
        public Transform flashObj;

        /// <summary>
        /// The flash scale swings between minSize and maxSize around 1, relative to the prefab's
        /// own scale.
        /// </summary>
        public float minSize = 0.9f;
        public float maxSize = 1.1f;
        /// <summary>
        /// One full sine cycle takes twice this value, because the argument is time / period * PI.
        /// </summary>
        public float sizeChangingPeriod = 0.5f;

        public int textureNumDivsX = 6;
        public int textureNumDivsY = 6;
        public float timeToChangeSprite = 0.05f;
        public bool startWithRandomSprite = true;
        public bool isSpriteTexture;

        private bool initialized;
        private bool isPlaying;
        private float timer = -1f;
        private float time = 0f;
        private bool timerActive;
        /// <summary>
        /// Zero means the effect plays until stopped. The fade maths is skipped in that case.
        /// </summary>
        private float totalTime;                                  ///< Total time that the fx must play, always starting from timer = timeToPlay
        private float fadeInTime;
        private float fadeOutTime;

        private Material flashMaterial;
        private ParticleSystem[] particleSystems;
        private Light[] lights;
        private Color tintColor = new Color(1f, 1f, 1f, 1f);
        private Vector3 flashLocalScale = new Vector3(1f, 1f, 1f);

        private int spriteIndex;
        private float sheetTimer;

        #endregion

        #region Properties
        public Color TintColor {
            get { return tintColor; }
            set { tintColor = value; }
        }
        public bool IsPlaying { get { return isPlaying; } }
        #endregion

        #region Methods

        private void Awake()
        {
            // Init ends with Stop, so the effect starts hidden and the component disabled.
            Init();
        }

        private void OnDestroy()
        {
            // The per-instance material copy made in Init belongs to this effect alone.
            Destroy(flashMaterial);
        }

        // Update is called once per frame
        private void Update()
        {
            if (!isPlaying)
                return;

            float dt = Time.deltaTime;

            time += dt;

            UpdateSpriteSheet(dt);

            // Update timers if active
            if (timerActive) {
                // Only timed plays, or plays after StartFadeOut, count down and stop themselves.
                timer -= dt;
                if (timer <= 0) {
                    Stop();
                    return;
                }
            }

            // Update size of flash obj
            float size = GetSizeFromTime(time);
            // Scales the cached prefab scale, so repeated plays do not compound the scale.
            flashObj.localScale = size * flashLocalScale;
        }

        private void Init()
        {
            // Get prefab local scale
            flashLocalScale = flashObj.localScale;

            // Renderer.material creates a per-instance copy, so tint changes do not affect other
            // exhausts sharing the material.
            flashMaterial = flashObj.GetComponent<Renderer>().material;
            particleSystems = GetComponentsInChildren<ParticleSystem>(true);
            lights = GetComponentsInChildren<Light>(true);

            if (particleSystems == null) particleSystems = new ParticleSystem[0];
            if (lights == null) lights = new Light[0];

            initialized = true;
            // Clears the flash, particles and lights so nothing shows before the first Play.
            Stop();
        }

        /// <summary>
        /// Start playing the effect right now
        /// </summary>
        public void Play()
        {
            Play(0f, 0f, 0f);
        }

        /// <summary>
        /// Start playing the effect right now, with a different color
        /// </summary>
        public void Play(Color col)
        {
            tintColor = col;
            Play(0f, 0f, 0f);
        }

        /// <summary>
        /// Start playing the effect for a certain time
        /// </summary>
        /// <param name="timeToPlay">Time to play in seconds</param>
        public void Play(float timeToPlay, float fadeInTime, float fadeOutTime)
        {
            if (!initialized)
                Init();

            isPlaying = true;
            timer = timeToPlay;
            this.fadeInTime = fadeInTime;
            this.fadeOutTime = fadeOutTime;
            totalTime = timeToPlay;
            // timeToPlay of 0 or less plays without end. Both untimed overloads rely on this.
            timerActive = timeToPlay > 0;

            flashObj.gameObject.SetActive(true);

            flashMaterial.color = tintColor;
            // Sets the shader's "_TintColor" property as well as the main color.
            // Materials using either property therefore get the tint.
            flashMaterial.SetColor("_TintColor", tintColor);

            // Start sprite texture
            int numTexs = textureNumDivsX * textureNumDivsY;
            if (startWithRandomSprite)
            {
                // The int overload of Random.Range excludes its maximum, so numTexs itself is
                // passed for any frame of the sheet to be chosen.
                spriteIndex = Random.Range(0, numTexs);
            }
            else
            {
                spriteIndex = 0;
            }
            sheetTimer = 0f;
            if (isSpriteTexture)
            {
                SetMaterialSpriteParams();
            }

            for (int i = 0; i < particleSystems.Length; ++i) {
                particleSystems[i].Play();
                var main = particleSystems[i].main;
                main.startColor = tintColor;
            }

            for (int i = 0; i < lights.Length; ++i) {
                lights[i].enabled = true;
                lights[i].color = tintColor;
            }

            // Update only runs while enabled, and Stop turns it off.
            enabled = true;
        }

        /// <summary>
        /// Stops the effect immediately
        /// </summary>
        public void Stop()
        {
            isPlaying = false;
            time = 0f;

            flashObj.localScale = flashLocalScale;
            flashObj.gameObject.SetActive(false);

            if (particleSystems != null) {
                for (int i = 0; i < particleSystems.Length; ++i) {
                    particleSystems[i].Stop();
                }
            }

            if (lights != null) {
                for (int i = 0; i < lights.Length; ++i) {
                    lights[i].enabled = false;
                }
            }

            // Turning the component off stops Update until the next Play.
            enabled = false;
        }

        /// <summary>
        /// Stops the effect with a fadeout, updating the fade duration
        /// </summary>
        public void StartFadeOut(float fadeOutTime)
        {
            if (!isPlaying)
                return;

            this.fadeOutTime = fadeOutTime;
            timerActive = true;
            // The rest of the play becomes the fade-out: the countdown restarts from its length.
            timer = totalTime = fadeOutTime;
            fadeInTime = 0f;
        }
        #endregion

        #region Utility Methods

        private float GetSizeFromTime(float time)
        {
            float size;

            float sinFactor = Mathf.Sin(time / sizeChangingPeriod * Mathf.PI);
            if (sinFactor >= 0f)
                size = Mathf.Lerp(1f, maxSize, sinFactor);
            else
                size = Mathf.Lerp(1f, minSize, -sinFactor);

            // Add fade by modifying size
            if (totalTime > 0) {
                // The fades follow the countdown, which runs from totalTime down to 0. So the size
                // grows from 0 over the first fadeInTime and shrinks to 0 over the last
                // fadeOutTime. For example, with totalTime 2 and fadeInTime 0.5, the size is
                // halved 0.25 after the start.
                if (timer > totalTime - fadeInTime) {
                    float fadeInFactor = Mathf.Clamp01((totalTime - timer) / fadeInTime);
                    size *= fadeInFactor;
                } else if (timer < fadeOutTime) {
                    // With fadeOutTime 0 this branch never runs because the countdown stops the
                    // effect before it is below 0, so the division by zero is never reached.
                    float fadeOutFactor = Mathf.Clamp01(timer / fadeOutTime);
                    size *= fadeOutFactor;
                }
            }

            return size;
        }

        private void UpdateSpriteSheet(float dt)
        {
            if (isSpriteTexture)
            {
                sheetTimer += dt;
                if (sheetTimer >= timeToChangeSprite)
                {
                    int numTexs = textureNumDivsX * textureNumDivsY;
                    // Wraps back to the first frame after the last. For example, on a 6x6 sheet,
                    // index 35 becomes 0.
                    spriteIndex = ++spriteIndex % numTexs;
                    sheetTimer = 0f;
                    if (isSpriteTexture)
                    {
                        SetMaterialSpriteParams();
                    }
                }
            }
        }

        private void SetMaterialSpriteParams()
        {
            float divSizeX = 1f / textureNumDivsX;
            float divSizeY = 1f / textureNumDivsY;
            // Frames advance left to right, then move up in UV space.
            int column = spriteIndex % textureNumDivsX;
            int row = spriteIndex / textureNumDivsX;
            float texOffsetX = column * divSizeX;
            float texOffsetY = row * divSizeY;
            flashMaterial.mainTextureScale = new Vector2(divSizeX, divSizeY);
            flashMaterial.mainTextureOffset = new Vector2(texOffsetX, texOffsetY);
        }
        #endregion
    }
}
