/*
 * Plays background music through two child AudioSources owned by one persistent instance: index 0
 * carries the menu or chapter theme and index 1 carries cutscene music. PlayMenuTheme and
 * PlayGameTheme restart source 0, StartCutscene starts a random cinematic theme on source 1, and
 * StopCutscene hands back to source 0, while Update drives the crossfade in the two fading states.
 * The fades read peak volumes captured when each theme starts, plus a shared timer and fade
 * length. Init must run before any call touches the sources; the play methods call it themselves,
 * but the pause, resume and cutscene methods do not.
 */
using UnityEngine;
using UnityEngine.Audio;

namespace Shared.Audio
{
    public class MusicManager : MonoBehaviour
    {
        /// <summary>
        /// The one live manager, set by Create or by the first Start to run, and read through
        /// Instance.
        /// </summary>
        private static MusicManager instance;

        /// <summary>
        /// Crossfade states; Update only acts in the two fading states, and Count is never assigned
        /// as a state in this class.
        /// </summary>
        public enum State
        {
            PlayingMusic = 0,
            FadingToCinematic,
            PlayingCinematic,
            FadingToMusic,
            Count
        }
        
        [System.Serializable]
        public class MusicThemeInfo
        {
            public AudioClip clip;
            public AudioMixerGroup outputMixerGroup;
            [Range(0f, 1f)]
            public float volume = 1.0f;
            [Range(0f, 1.1f)]
            public float soundReverbZoneMix = 1f;
            [Range(0f, 1f)]
            public float spatialBlend;
            /// <summary>
            /// Candidate start offsets in seconds; PlayTheme picks one at random when the array is
            /// non-empty.
            /// </summary>
            public float[] startingPoints = new float[1];
        }

        /// <summary>
        /// Distances are copied onto both sources only in Init, so later edits leave existing
        /// sources unchanged.
        /// </summary>
        public float minDistance = 1000f;
        public float maxDistance = 2000f;
        public float cinematicFadeTime = 5f;
        /// <summary>
        /// Music volume from the user's options, multiplied by each theme's own volume when a theme
        /// starts.
        /// </summary>
        private float volume = 1.0f;
        public MusicThemeInfo menuMusic;
        public MusicThemeInfo[] gameMusic;
        public MusicThemeInfo[] cinematicsMusic;

        /// <summary>
        /// [0] is the main theme source and [1] the cinematic source; both are created in Init.
        /// </summary>
        private AudioSource[] audioSources = new AudioSource[2];

        private bool initialized;

        /// <summary>
        /// Volumes each source fades up to, captured right after its theme starts as master volume
        /// times theme volume.
        /// </summary>
        private float musicMaxVol = 1.0f;
        private float cinematicMaxVol = 1.0f;

        /// <summary>
        /// Length in seconds of the current fade; StartCutscene may override it and StopCutscene
        /// resets it to cinematicFadeTime.
        /// </summary>
        private float fadeTime = 5f;

        private bool paused;

        private State state;
        /// <summary>
        /// Seconds elapsed in the current fade, reset to zero at each fade's start and end.
        /// </summary>
        private float timer;

        public static MusicManager Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Returns the existing instance, else adopts one found in the scene, else builds a new
        /// object and initializes it at once; an adopted one initializes in its own Start.
        /// </summary>
        public static MusicManager Create()
        {
            if (instance == null)
            {
                instance = FindObjectOfType<MusicManager>();
                if (instance == null)
                {
                    instance = new GameObject("Music Manager").AddComponent<MusicManager>();
                    instance.Init();
                }
            }

            return instance;
        }

        public bool Initialized
        {
            get { return initialized; }
        }

        public float Volume
        {
            get { return volume; }

            // Writes the level straight onto both sources, replacing theme scaling and any fade
            // step until the next theme start or fade update sets them again.
            set
            {
                volume = value;
                for (int i = 0; i < audioSources.Length; ++i)
                {
                    audioSources[i].volume = value;
                }
            }
        }

        public bool Paused
        {
            get { return paused; }
        }

        /// <summary>
        /// A later manager destroys itself so the first keeps playing; the survivor persists across
        /// scene loads.
        /// </summary>
        private void Start()
        {
            if (instance != null && instance != this)
            {
                Destroy(gameObject);
            }
            else
            {
                instance = this;
                DontDestroyOnLoad(gameObject);
                Init();
            }
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            switch (state)
            {
                case State.FadingToCinematic:
                    UpdateFadingToCinematic(dt);
                    break;

                case State.FadingToMusic:
                    UpdateFadingToMusic(dt);
                    break;
            }
        }

        /// <summary>
        /// Guarded by initialized so Create and Start can both call it; the saved music volume is
        /// read only when user options exist, otherwise volume stays 1.
        /// </summary>
        private void Init()
        {
            if (initialized)
            {
                return;
            }

            var userInfo = BaseGameSetupInfo.BaseInst.userInfo;
            if (userInfo != null && userInfo.optionsInfo != null)
            {
                volume = userInfo.optionsInfo.MusicVolume;
            }

            GameObject mainAudioSourceObj = new GameObject("Main Music Source");
            mainAudioSourceObj.transform.parent = transform;

            GameObject cinematicAudioSourceObj = new GameObject("Cinematics Music Source");
            cinematicAudioSourceObj.transform.parent = transform;

            audioSources[0] = mainAudioSourceObj.AddComponent<AudioSource>();
            audioSources[1] = cinematicAudioSourceObj.AddComponent<AudioSource>();
            // Both sources start 2D, looping and free of effects; distances only matter if a theme
            // raises spatialBlend.
            for (int i = 0; i < audioSources.Length; ++i)
            {
                audioSources[i].bypassEffects = true;
                audioSources[i].dopplerLevel = 0f;
                audioSources[i].loop = true;
                audioSources[i].rolloffMode = AudioRolloffMode.Linear;
                audioSources[i].minDistance = minDistance;
                audioSources[i].maxDistance = maxDistance;
                audioSources[i].spatialBlend = 0;
                audioSources[i].volume = volume;
            }

            initialized = true;
        }


        /// <summary>
        /// Stops and restarts source 0 with the menu theme, leaving source 1 untouched, and records
        /// the new peak for later crossfades; volume 0.8 and theme volume 0.5 give musicMaxVol 0.4.
        /// </summary>
        public void PlayMenuTheme()
        {
            if (!initialized)
            {
                Init();
            }

            paused = false;
            state = State.PlayingMusic;
            audioSources[0].Stop();
            PlayMainTheme(menuMusic);
            musicMaxVol = audioSources[0].volume;
        }

        public void PlayGameTheme(int chapter)
        {
            if (!initialized)
            {
                Init();
            }

            paused = false;
            state = State.PlayingMusic;

            // An out-of-range chapter leaves the current clip playing, though the state and pause
            // flag are still reset.
            if (chapter >= 0 && chapter < gameMusic.Length)
            {
                audioSources[0].Stop();
                PlayMainTheme(gameMusic[chapter]);
                musicMaxVol = audioSources[0].volume;
            }
        }

        private void PlayMainTheme(MusicThemeInfo music)
        {
            PlayTheme(music, 0);
        }

        /// <summary>
        /// Pauses both sources in any state; Update still advances a fade in progress while they
        /// are silent.
        /// </summary>
        public void PauseMusic()
        {
            paused = true;

            foreach (AudioSource source in audioSources)
            {
                source.Pause();
            }
        }

        public void ResumeMusic()
        {
            paused = false;

            // The main source stays paused through a cutscene and the cutscene source stopped
            // outside one, whatever volume the Volume setter gave them.
            if (state != State.PlayingCinematic)
            {
                audioSources[0].Play();
            }

            if (state != State.PlayingMusic)
            {
                audioSources[1].Play();
            }
        }

        public void StartCutscene(float fadeTime)
        {
            // A zero or negative fadeTime falls back to cinematicFadeTime.
            if (fadeTime <= 0)
            {
                fadeTime = cinematicFadeTime;
            }

            this.fadeTime = fadeTime;
            // Integer Random.Range excludes its upper bound, so the modulo gives 0 to Length-1;
            // with 3 themes a draw of 157 picks index 1. An empty cinematicsMusic makes the modulo
            // divide by zero.
            int randPos = Random.Range(0, 100 * cinematicsMusic.Length) % cinematicsMusic.Length;
            var musicInfo = cinematicsMusic[randPos];
            PlayTheme(musicInfo, 1);
            // The peak is read before zeroing so the fade-in knows its target.
            cinematicMaxVol = audioSources[1].volume;
            audioSources[1].volume = 0f;
            state = State.FadingToCinematic;
            timer = 0f;
        }

        public void StopCutscene()
        {
            // Source 0 restarts from silence and fades up over cinematicFadeTime while source 1
            // fades out.
            audioSources[0].volume = 0;
            audioSources[0].Play();
            state = State.FadingToMusic;
            timer = 0f;
            fadeTime = cinematicFadeTime;
        }

        /// <summary>
        /// Configures and starts one source from a theme at volume times theme volume; with
        /// startingPoints {0, 30, 75}, a draw of 200 gives 200 % 3 = 2, so playback starts at 75 s.
        /// </summary>
        private void PlayTheme(MusicThemeInfo music, int sourceIndex)
        {
            audioSources[sourceIndex].clip = music.clip;
            audioSources[sourceIndex].loop = true;
            audioSources[sourceIndex].outputAudioMixerGroup = music.outputMixerGroup;
            audioSources[sourceIndex].volume = volume * music.volume;
            audioSources[sourceIndex].reverbZoneMix = music.soundReverbZoneMix;
            audioSources[sourceIndex].spatialBlend = music.spatialBlend;
            float randomStartingPos = 0f;
            if (music.startingPoints != null && music.startingPoints.Length > 0)
            {
                int randomPos = Random.Range(0, 100 * music.startingPoints.Length) % music.startingPoints.Length;
                randomStartingPos = music.startingPoints[randomPos];
                audioSources[sourceIndex].time = randomStartingPos;
            }

            audioSources[sourceIndex].Play();
        }

        private void UpdateFadingToCinematic(float dt)
        {
            timer += dt;
            // p runs from 0 to 1 over fadeTime; with fadeTime 5 and timer 2, p is 0.4, so music
            // sits at 0.6 × musicMaxVol and the cutscene at 0.4 × cinematicMaxVol.
            float p = Mathf.Clamp01(timer / fadeTime);
            float musicVol = (1f - p) * musicMaxVol;
            float cinematicVol = p * cinematicMaxVol;
            audioSources[0].volume = musicVol;
            audioSources[1].volume = cinematicVol;

            if (timer >= fadeTime)
            {
                state = State.PlayingCinematic;
                timer = 0f;
                // Paused rather than stopped, so source 0 keeps its clip for StopCutscene to play
                // again.
                audioSources[0].Pause();
            }
        }

        private void UpdateFadingToMusic(float dt)
        {
            timer += dt;
            float p = Mathf.Clamp01(timer / fadeTime);
            float musicVol = p * musicMaxVol;
            float cinematicVol = (1f - p) * cinematicMaxVol;
            audioSources[0].volume = musicVol;
            audioSources[1].volume = cinematicVol;

            // StopCutscene sets fadeTime to cinematicFadeTime, so this end test matches the clamp
            // above; stopping source 1 ends the cutscene music.
            if (timer >= cinematicFadeTime)
            {
                state = State.PlayingMusic;
                timer = 0f;
                audioSources[1].Stop();
            }
        }
    }
}
