using System.Collections;
using Shared;
using Shared.Audio;
using Shared.Inputs;
using Shared.IO;
using Shared.Menus;
using Shared.MultiThread;
using Shared.Networking;
using Shared.Render;
using UnityEngine;

/// <summary>
/// Sits on the first scene's GameObject and starts the game: the setup and user info, the save
/// system, the sound effects and the singletons, then the profile load and the initial screen.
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
        new GameObject("SFX Manager").AddComponent<SFXManager>();

        SteamAppManager.Create();
        GenericUserManager.Create().UserSignIn(setupInfo.DefaultInputType, null);
        NetworkManager.Create();
        MusicManager.Create();
        LocalizationManager.Create(localizationFile);
        FadeEffect.Create();
        MultithreadTaskManager.Create();
        GamepadVibrationController.Create();

        // SaveSystem.Instance is set in the save system's Start, on the next frame.
        yield return null;

        BaseUserInfo.Load(setupInfo.userInfo, (user, result) => setupInfo.GoToInitialScreen());
    }
}
