using System.Collections;
using Shared;
using Shared.Audio;
using Shared.IO;
using Shared.Menus;
using Shared.MultiThread;
using Shared.Networking;
using Shared.Render;
using UnityEngine;

/// <summary>
/// Sits on the first scene's GameObject and starts the game: the setup and user info, the save
/// system and the singletons, then the profile load, the audio managers and the initial screen.
/// </summary>
public class GameStarter : MonoBehaviour
{
    /// <summary>
    /// Localization.csv, read before the profile load because setting the language localizes.
    /// </summary>
    public TextAsset localizationFile;

    private IEnumerator Start()
    {
        BaseGameSetupInfo setupInfo = new BaseGameSetupInfo();
        setupInfo.userInfo = new BaseUserInfo();

        new GameObject("Save System").AddComponent<SaveSystem>();

        SteamAppManager.Create();
        GenericUserManager.Create().UserSignIn(setupInfo.DefaultInputType, null);
        NetworkManager.Create();
        LocalizationManager.Create(localizationFile);
        FadeEffect.Create();
        MultithreadTaskManager.Create();

        // SaveSystem.Instance is set in the save system's Start, on the next frame.
        yield return null;

        // The audio managers read the saved volumes once, so they come after the load; they are
        // kept here, as the scene is left before their own Start.
        BaseUserInfo.Load(setupInfo.userInfo, (user, result) =>
        {
            DontDestroyOnLoad(new GameObject("SFX Manager").AddComponent<SFXManager>().gameObject);
            DontDestroyOnLoad(MusicManager.Create().gameObject);
            setupInfo.GoToInitialScreen();
        });
    }
}
