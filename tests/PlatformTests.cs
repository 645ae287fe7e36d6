/*
 * Checks that platform-specific components remove or hide themselves on their first frame, and
 * that the cheat controller sets animator bools only when the cheat's modifier key is held with
 * its key.
 */
using UnityEngine;
using Xunit;

public class PlatformTests
{
    [Fact]
    public void PlatformPlaceholdersRemoveOrHideThemselvesOnStart()
    {
        PlayerLoop.Reset();
        GameObject ps4 = new GameObject("PS4").AddComponent<PS4AppManager>().gameObject;
        GameObject psn = new GameObject("PSN").AddComponent<PSNPToolkitManager>().gameObject;
        GameObject nswitch = new GameObject("Switch").AddComponent<SwitchAppManager>().gameObject;
        GameObject nex = new GameObject("Nex").AddComponent<SwitchNexManager>().gameObject;
        GameObject xbox = new GameObject("Xbox").AddComponent<XboxOneAppStatusManager>().gameObject;
        GameObject vitaObject = new GameObject("Vita");
        PSVitaAppManager vita = vitaObject.AddComponent<PSVitaAppManager>();
        MainMenuXboxOneGamerInfo gamerInfo = new GameObject("Gamer Info").AddComponent<MainMenuXboxOneGamerInfo>();
        AnimationCheatController cheats = new GameObject("Cheats").AddComponent<AnimationCheatController>();

        // One 0.02 s frame runs each component's start-up.
        PlayerLoop.Frame(0.02f);

        // A destroyed Unity object compares false: these components took their whole objects with
        // them.
        Assert.False(ps4);
        Assert.False(psn);
        Assert.False(nswitch);
        Assert.False(nex);
        Assert.False(xbox);
        // The Vita component removed only itself; its object remains.
        Assert.False(vita);
        Assert.True(vitaObject);
        // The gamer info object is deactivated rather than destroyed.
        Assert.False(gamerInfo.gameObject.activeSelf);
        // The cheat component is destroyed while its object stays.
        Assert.False(cheats);
        Assert.True(cheats.gameObject);
    }

    [Fact]
    public void CheatKeysSetAnimatorBoolsWithTheirModifiers()
    {
        PlayerLoop.Reset();
        var animator = new GameObject("Driver").AddComponent<Animator>();
        var cheats = new GameObject("Cheats").AddComponent<AnimationCheatController>();
        cheats.animator = animator;
        // D with shift required; the parameters set Dance true and Idle false.
        var cheat = new AnimationCheatController.CheatInfo { key = KeyCode.D, shiftPressed = true };
        cheat.parameters.Add(new AnimationCheatController.ParamNameValue { name = "Dance", value = true });
        cheat.parameters.Add(new AnimationCheatController.ParamNameValue { name = "Idle", value = false });
        cheats.cheats = new[] { cheat };
        // Idle starts true so its change to false shows.
        animator.SetBool("Idle", true);

        // The key alone does nothing when shift is required; with shift held it applies the list.
        Input.SetState(KeyCode.D, true);
        cheats.CheckCheatInputs();
        Assert.False(animator.GetBool("Dance"));
        Input.SetState(KeyCode.D, false);
        // D is released and a frame run before the next try, so that press starts from the key up.
        PlayerLoop.Frame(0.02f);

        // Right shift counts as the shift modifier.
        Input.SetState(KeyCode.RightShift, true);
        Input.SetState(KeyCode.D, true);
        cheats.CheckCheatInputs();
        Assert.True(animator.GetBool("Dance"));
        Assert.False(animator.GetBool("Idle"));
    }
}
