/*
 * Exercises the menu framework by stepping a simulated player loop in fixed 1/64 s frames and
 * setting input state by hand, then asserting on screen fade states, widget positions, selection,
 * sounds, localization text and prompt icon sizes. MenuScene builds the menu scene most tests
 * share: an event system, an SFX manager with a hover sound, and a TestMenuManager over two hidden
 * screens whose buttons slide in. Each test first calls PlayerLoop.Reset so objects and timing
 * from earlier tests do not carry over. Time moves only through Frames and Press, so each asserted
 * state is tied to a frame count.
 */
using System.Linq;
using Shared;
using Shared.Audio;
using Shared.Inputs;
using Shared.Menus;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// None is the manager's invalid value and also the request to show no screen; Main and Options are
/// the screens the manager switches between.
/// </summary>
public enum TestScreen { None = -1, Main = 0, Options = 1 }

/// <summary>The game's side of the menu framework: a manager and two screens.</summary>
public class TestMenuManager : BaseMenuManager<TestScreen>
{
    /// <summary>
    /// Two screens, matching Main and Options.
    /// </summary>
    public override int NumScreens { get { return 2; } }
    public override TestScreen InvalidScreen { get { return TestScreen.None; } }
    /// <summary>
    /// Main is shown first, which the tests see as Main fading in after the first frames.
    /// </summary>
    protected override void SelectStartingScreen() { ChangeScreen(TestScreen.Main); }
}

public class MainScreen : BaseScreen<TestScreen>
{
    public override TestScreen Type { get { return TestScreen.Main; } }
}

public class OptionsScreen : BaseScreen<TestScreen>
{
    public override TestScreen Type { get { return TestScreen.Options; } }
}

public class MenuTests
{
    /// <summary>
    /// 1/64 s is exact in binary floating point, so 16 frames add up to exactly the 0.25 s fade
    /// times used throughout, with no rounding drift.
    /// </summary>
    private const float Dt = 1f / 64f;

    /// <summary>
    /// Advances the loop n frames of Dt each.
    /// </summary>
    private static void Frames(int n)
    {
        for (int i = 0; i < n; i++)
            PlayerLoop.Frame(Dt);
    }

    /// <summary>Held for one frame, released the next.</summary>
    private static void Press(KeyCode key)
    {
        // The key is down for one frame and up for the next, so each press uses two frames (1/32
        // s) of fade and throttle time.
        Input.SetState(key, true);
        Frames(1);
        Input.SetState(key, false);
        Frames(1);
    }

    /// <summary>
    /// The menu scene: event system, sound manager, the manager with its screens (hidden), each
    /// screen with buttons that slide in, the first one with a title that fades in.
    /// </summary>
    private class MenuScene
    {
        public TestMenuManager manager;
        public MainScreen main;
        public OptionsScreen options;
        public GameObject[] buttons;
        public UIAsymmetricFading title;
        public AudioClip hover;
        /// <summary>
        /// Counts clicks on the main screen's first button, the only button with a listener.
        /// </summary>
        public int clicks;

        public MenuScene()
        {
            // A setup object with a user info and keyboard as the default input type; the second
            // test switches input type through BaseGameSetupInfo.BaseInst.
            var setup = new BaseGameSetupInfo();
            setup.userInfo = new BaseUserInfo();
            setup.DefaultInputType = InputType.Keyboard;
            // An EventSystem must exist for Selected to read EventSystem.current.
            new GameObject("EventSystem").AddComponent<EventSystem>();
            SFXManager sfx = new GameObject("SFX Manager").AddComponent<SFXManager>();
            // 4410 samples at 44100 Hz on one channel is a 0.1 s clip, still playing when
            // HoverSoundsPlaying is read right after a two-frame Press.
            hover = AudioClip.Create("hover", 4410, 1, 44100, false);
            // The hover clip is registered under the event name ui_hover; J9 expects one source
            // playing it after a focus move.
            var hoverEvent = new SFXEvent { name = "ui_hover", fmodEventPath = "ui_hover" };
            hoverEvent.sounds.Add(hover);
            sfx.sfxEvents.Add(hoverEvent);

            var root = new GameObject("Menus");
            main = AddScreen<MainScreen>(root, 3, out buttons);
            // Clicking main's first button counts the click and requests Options, which is what
            // Return triggers in J9.
            main.iterativeWidgets[0].GetComponent<Button>().onClick.AddListener(() => { clicks++; manager.ChangeScreen(TestScreen.Options); });
            options = AddScreen<OptionsScreen>(root, 1, out _);

            // The title is a text element on the main screen, so its alpha fade can be read
            // through the TextMeshProUGUI color.
            var titleGo = new GameObject("Title", typeof(RectTransform), typeof(TMPro.TextMeshProUGUI));
            titleGo.transform.SetParent(main.transform);
            title = titleGo.AddComponent<UIAsymmetricFading>();
            title.fadingInType = FadingType.Alpha;
            title.fadingOutType = FadingType.Alpha;
            title.fadeInTime = 0.25f;
            title.fadeOutTime = 0.25f;

            // The manager goes on last, after both screens and their widgets are built and wired;
            // its starting screen then shows within the first frames.
            manager = root.AddComponent<TestMenuManager>();
        }

        /// <summary>
        /// Builds one screen under root with numButtons buttons, each with a UIOffsetFading that
        /// hides it 400 units to the left and slides over 0.25 s both ways, and returns the buttons
        /// through widgets.
        /// </summary>
        private static T AddScreen<T>(GameObject root, int numButtons, out GameObject[] widgets) where T : BaseScreen<TestScreen>
        {
            var go = new GameObject(typeof(T).Name, typeof(RectTransform));
            go.transform.SetParent(root.transform);
            // The object is inactive before the screen component is added, so screens start hidden
            // until the manager shows one, and iterativeWidgets is set before the screen is ever
            // enabled.
            go.SetActive(false);
            widgets = new GameObject[numButtons];
            for (int i = 0; i < numButtons; i++)
            {
                widgets[i] = new GameObject("Button" + i, typeof(RectTransform), typeof(Image), typeof(Button));
                widgets[i].transform.SetParent(go.transform);
                var fading = widgets[i].AddComponent<UIOffsetFading>();
                fading.hiddenOffset = new Vector3(-400f, 0f, 0f);
                fading.fadeInTime = 0.25f;
                fading.fadeOutTime = 0.25f;
            }
            T screen = go.AddComponent<T>();
            // This array's order is the focus order: index 0 is focused first, and up and down
            // step through it with wrap-around.
            screen.iterativeWidgets = widgets;
            return screen;
        }

        /// <summary>
        /// Null when no widget is selected.
        /// </summary>
        public GameObject Selected { get { return EventSystem.current.currentSelectedGameObject; } }

        /// <summary>
        /// Counts AudioSources under the SFX manager, inactive ones included, that are playing the
        /// hover clip; matching the clip leaves other sounds out.
        /// </summary>
        public int HoverSoundsPlaying
        {
            get { return Object.FindObjectOfType<SFXManager>().GetComponentsInChildren<AudioSource>(true).Count(s => s.isPlaying && s.clip == hover); }
        }
    }

    [Fact]
    public void J9_StartingScreenFadesInFocusMovesAndClickChangesScreen()
    {
        PlayerLoop.Reset();
        var scene = new MenuScene();

        // Two frames in, Main is current and still fading in.
        Frames(2);
        Assert.Equal(TestScreen.Main, scene.manager.CurrScreenType);
        Assert.Equal(ScreenFadeState.FadingIn, scene.main.FadingState);
        // At 8 frames (0.125 s) the 0.25 s slide and title fade are under way: the button lies
        // between its hidden x of -400 and 0, and the title alpha is strictly between 0 and 1.
        Frames(6);
        UIOffsetFading slide = scene.buttons[0].GetComponent<UIOffsetFading>();
        Assert.Equal(UIBaseFading.State.FadingIn, slide.CurrState);
        Assert.InRange(slide.transform.localPosition.x, -399f, -1f);
        Assert.InRange(scene.title.GetComponent<TMPro.TextMeshProUGUI>().color.a, 0.01f, 0.99f);

        // By 28 frames (0.4375 s) the screen is Enabled, the button is at its shown position, the
        // title is opaque and focus is on the first button.
        Frames(20);
        Assert.Equal(ScreenFadeState.Enabled, scene.main.FadingState);
        Assert.Equal(Vector3.zero, slide.transform.localPosition);
        Assert.Equal(1f, scene.title.GetComponent<TMPro.TextMeshProUGUI>().color.a);
        Assert.Same(scene.buttons[0], scene.Selected);

        // Down moves focus from 0 to 1 and plays the hover clip once.
        Press(KeyCode.DownArrow);
        Assert.Equal(1, scene.main.FocusedWidget);
        Assert.Same(scene.buttons[1], scene.Selected);
        Assert.Equal(1, scene.HoverSoundsPlaying);

        // Each later press follows 16 frames (0.25 s), clear of the 0.25 s step spacing the
        // held-stick test measures.
        Frames(16);
        Press(KeyCode.UpArrow);
        Frames(16);
        Press(KeyCode.UpArrow);
        // Up from 1 gave 0, and up again from 0 wraps to the last widget, 2.
        Assert.Equal(2, scene.main.FocusedWidget);
        Frames(16);
        // Down from the last widget wraps back to the first.
        Press(KeyCode.DownArrow);
        Assert.Same(scene.buttons[0], scene.Selected);

        Frames(16);
        // Return clicks the selected first button, whose listener counts the click and requests
        // Options.
        Press(KeyCode.Return);
        Frames(16);
        Assert.Equal(1, scene.clicks);
        // Main fades out first; 16 frames later it is deactivated, Options is current and starts
        // fading in.
        Assert.Equal(ScreenFadeState.FadingOut, scene.main.FadingState);
        Frames(16);
        Assert.False(scene.main.gameObject.activeSelf);
        Assert.Equal(TestScreen.Options, scene.manager.CurrScreenType);
        Assert.Equal(ScreenFadeState.FadingIn, scene.options.FadingState);
        // Once Options is Enabled, focus moves to its own first widget.
        Frames(20);
        Assert.Equal(ScreenFadeState.Enabled, scene.options.FadingState);
        Assert.Same(scene.options.iterativeWidgets[0], scene.Selected);
    }

    [Fact]
    public void FocusMovesOncePerThrottleWhileHeldAndNotDuringFades()
    {
        PlayerLoop.Reset();
        var scene = new MenuScene();
        // With Controller1 as default input, the joystick button and axis are the controls read.
        BaseGameSetupInfo.BaseInst.DefaultInputType = InputType.Controller1;

        // A and the stick held from the start: nothing happens while the screen fades in.
        Input.SetState(KeyCode.Joystick1Button0, true);
        Input.SetState("Joy1Axis2", 1f);
        // 14 frames is 0.21875 s, still inside the 0.25 s fade-in; FocusedWidget -1 means no
        // widget has focus yet.
        Frames(14);
        Assert.Equal(ScreenFadeState.FadingIn, scene.main.FadingState);
        Assert.Equal(-1, scene.main.FocusedWidget);
        Input.SetState(KeyCode.Joystick1Button0, false);
        Input.SetState("Joy1Axis2", 0f);
        // Both controls are released before the screen is Enabled, and clicks stays 0, so holding
        // A through the fade did not press the button once it was shown.
        Frames(20);
        Assert.Equal(ScreenFadeState.Enabled, scene.main.FadingState);
        Assert.Equal(0, scene.clicks);

        // The stick held down (raw axis positive) for 0.5 s: two steps, 0.25 s apart, the second wrapping.
        Input.SetState("Joy1Axis2", 1f);
        // The first step comes on the first frame the axis reads 1, moving focus from 0 to 1.
        Frames(1);
        Assert.Equal(1, scene.main.FocusedWidget);
        Frames(14);
        Assert.Equal(1, scene.main.FocusedWidget);
        // After 15 frames (0.234 s) focus is still 1; by frame 17, 0.25 s after the first step, it
        // is 2.
        Frames(2);
        Assert.Equal(2, scene.main.FocusedWidget);
        // It stays on 2 through frame 32, and on frame 33 steps again, wrapping from the last
        // widget to 0.
        Frames(15);
        Assert.Equal(2, scene.main.FocusedWidget);
        Frames(1);
        Assert.Equal(0, scene.main.FocusedWidget);
        // Under half travel does not move.
        Input.SetState("Joy1Axis2", 0.4f);
        // 0.4 is under the 0.5 threshold, so 40 frames (0.625 s) of holding leave focus on 0.
        Frames(40);
        Assert.Equal(0, scene.main.FocusedWidget);
    }

    [Fact]
    public void WidgetFadeWaitsItsDelayIgnoresRepeatsAndReversesMidway()
    {
        PlayerLoop.Reset();
        var go = new GameObject("Panel", typeof(RectTransform), typeof(Image));
        var fading = go.AddComponent<UIOffsetFading>();
        fading.hiddenOffset = new Vector3(0f, -100f, 0f);
        fading.timeToStartFadeIn = 0.125f;
        fading.fadeInTime = 0.25f;
        fading.fadeOutTime = 0.25f;
        // The forced fade out sets the hidden pose at once, with no frame run: 100 units below the
        // shown position.
        fading.ForceInstantFadeOut();
        Assert.Equal(new Vector3(0f, -100f, 0f), go.transform.localPosition);

        fading.StartFadingIn();
        // With a 0.125 s delay, 7 frames (0.109 s) are still in the wait.
        Frames(7);
        Assert.Equal(UIBaseFading.State.WaitingToFadeIn, fading.CurrState);
        // At 16 frames the 8-frame wait is over and 0.125 s of the 0.25 s fade has passed, so y is
        // half way from -100 to 0.
        Frames(9);
        Assert.Equal(UIBaseFading.State.FadingIn, fading.CurrState);
        Assert.Equal(-50f, go.transform.localPosition.y, 3);
        // Asked again while fading in: ignored, the fade goes on from where it is.
        fading.StartFadingIn();
        // Four more frames (0.0625 s) bring the fade to 0.1875 of 0.25 s, three quarters of the
        // way: y is -25.
        Frames(4);
        Assert.Equal(-25f, go.transform.localPosition.y, 3);
        // A fade out while fading in starts at once (no delay set) from the shown pose.
        fading.StartFadingOut();
        Assert.Equal(Vector3.zero, go.transform.localPosition);
        Frames(2);
        Assert.Equal(UIBaseFading.State.FadingOut, fading.CurrState);
        // The fade out takes 0.25 s; 18 frames (0.28 s) after it starts, the element is Disabled
        // at its hidden offset.
        Frames(16);
        Assert.Equal(UIBaseFading.State.Disabled, fading.CurrState);
        Assert.Equal(new Vector3(0f, -100f, 0f), go.transform.localPosition);
        // A fade out asked for while Disabled leaves the state unchanged.
        fading.StartFadingOut();
        Assert.Equal(UIBaseFading.State.Disabled, fading.CurrState);
    }

    [Fact]
    public void AsymmetricElementStartsOnceAtItsFadeInOffsetAndForcedOutTakesItsEndPose()
    {
        PlayerLoop.Reset();
        var go = new GameObject("Banner", typeof(RectTransform), typeof(Image));
        go.SetActive(false);
        var fading = go.AddComponent<UIAsymmetricFading>();
        fading.fadingInType = FadingType.Offset;
        fading.fadingInMovementOffset = new Vector3(0f, 50f, 0f);
        fading.fadeInTime = 0.25f;

        // Activating the object starts its fade-in: after one frame it sits at its fade-in offset,
        // y 50.
        go.SetActive(true);
        Frames(1);
        Assert.Equal(new Vector3(0f, 50f, 0f), go.transform.localPosition);
        // Eight more frames are 0.125 s, half of 0.25 s, so y is half way from 50 to 0.
        Frames(8);
        Assert.Equal(25f, go.transform.localPosition.y, 3);

        // Shown, then hidden at once along its custom fade-out curve: it takes the curve's end pose.
        fading.fadingOutType = FadingType.CustomOffsetCurve;
        fading.fadingOutMovementOffset = new Vector3(-200f, 0f, 0f);
        // A straight curve from 0 to 1, so its end value applies the full -200 x offset.
        fading.animationCurveFadingOut = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(1f, 1f));
        // 16 more frames finish the fade-in, so it is Enabled before the forced fade out.
        Frames(16);
        Assert.Equal(UIBaseFading.State.Enabled, fading.CurrState);
        fading.ForceInstantFadeOut();
        Assert.Equal(UIBaseFading.State.Disabled, fading.CurrState);
        Assert.Equal(new Vector3(-200f, 0f, 0f), go.transform.localPosition);
    }

    [Fact]
    public void ChangeScreenDuringFadeInWaitsForItThenFadesOut()
    {
        PlayerLoop.Reset();
        var scene = new MenuScene();
        // Four frames into the main screen's fade-in.
        Frames(4);
        // Options is requested mid fade-in; a frame later Main is still fading in rather than cut
        // short.
        scene.manager.ChangeScreen(TestScreen.Options);
        Frames(1);
        Assert.Equal(ScreenFadeState.FadingIn, scene.main.FadingState);
        // Once its fade-in is done, Main is fading out by frame 21.
        Frames(16);
        Assert.Equal(ScreenFadeState.FadingOut, scene.main.FadingState);
        // 20 frames later Options is current, Main is inactive, and nothing is selected while
        // Options fades in.
        Frames(20);
        Assert.Equal(TestScreen.Options, scene.manager.CurrScreenType);
        Assert.False(scene.main.Active);
        Assert.Null(scene.Selected);

        // Hiding everything: the screen fades out and none replaces it.
        Frames(20);
        // Asking for None fades Options out; CurrScreen becomes null and the screen object is
        // deactivated.
        scene.manager.ChangeScreen(TestScreen.None);
        Frames(20);
        Assert.Null(scene.manager.CurrScreen);
        Assert.False(scene.options.gameObject.activeSelf);

        // Hiding everything while a screen fades in: it fades out once shown.
        scene.manager.ChangeScreen(TestScreen.Main);
        Frames(4);
        scene.manager.ChangeScreen(TestScreen.None);
        Frames(40);
        Assert.Null(scene.manager.CurrScreen);
        Assert.False(scene.main.gameObject.activeSelf);
    }

    [Fact]
    public void ForceDeactivateFinishesTheFadeOutAtOnce()
    {
        PlayerLoop.Reset();
        var scene = new MenuScene();
        // After 30 frames the main screen is shown with its first button selected.
        Frames(30);
        Assert.Same(scene.buttons[0], scene.Selected);
        int finished = 0;
        // Counts how often FinishedFadingOut is raised.
        scene.main.FinishedFadingOut += s => finished++;

        // The forced deactivation raises FinishedFadingOut once before returning, clears the
        // selection and leaves the screen Disabled, with no frame run.
        scene.main.ForceDeactivateScreen();
        Assert.Equal(1, finished);
        Assert.Null(scene.Selected);
        Assert.Equal(ScreenFadeState.Disabled, scene.main.FadingState);
    }

    /// <summary>
    /// Builds the manager from CSV text wrapped in a TextAsset and returns the instance Create set
    /// up.
    /// </summary>
    private static LocalizationManager CreateLocalization(string csv)
    {
        LocalizationManager.Create(new TextAsset(csv));
        return LocalizationManager.Instance;
    }

    [Fact]
    public void J10_LabelLocalizedInCurrentLanguageAndLanguageSwitch()
    {
        PlayerLoop.Reset();
        // The header row starts with LANGUAGES and names one column per language; each later row
        // is a key followed by its text in each language.
        LocalizationManager loc = CreateLocalization("LANGUAGES,ENGLISH,SPANISH\nPLAY,Play,Jugar\nQUIT,Quit,Salir\n");

        var label = new GameObject("PlayLabel", typeof(RectTransform), typeof(TMPro.TextMeshProUGUI));
        // The label is inactive while UUILocalize is added and its key set, so the text is applied
        // on the enable that follows, in English.
        label.SetActive(false);
        label.AddComponent<UUILocalize>().key = "PLAY";
        label.SetActive(true);
        Assert.Equal("Play", label.GetComponent<TMPro.TextMeshProUGUI>().text);

        // The language name matches regardless of case and is stored as the header spells it.
        loc.Language = "spanish";
        Assert.Equal("SPANISH", loc.Language);
        // Get reads the current language.
        Assert.Equal("Salir", LocalizationManager.Get("QUIT"));
        // The label keeps its text through the switch; disabling and enabling it applies the new
        // language.
        label.SetActive(false);
        label.SetActive(true);
        Assert.Equal("Jugar", label.GetComponent<TMPro.TextMeshProUGUI>().text);
        // An unknown key comes back as the key itself.
        Assert.Equal("NO_SUCH_KEY", loc.Localize("NO_SUCH_KEY"));
        // A language not in the header is ignored, so Spanish stays.
        loc.Language = "KLINGON";
        Assert.Equal("SPANISH", loc.Language);
    }

    [Fact]
    public void ShippedLocalizationFileListsItsLanguages()
    {
        PlayerLoop.Reset();
        // Reads the Localization.csv placed next to the test assembly.
        string path = System.IO.Path.Combine(System.AppContext.BaseDirectory, "Localization.csv");
        LocalizationManager loc = CreateLocalization(System.IO.File.ReadAllText(path));
        // KnownLanguages lists the header's language columns in order, and ENGLISH is selected
        // after loading.
        Assert.Equal(new[] { "ENGLISH", "SPANISH", "FRENCH", "GERMAN", "ITALIAN", "PORTUGUESE", "RUSSIAN", "CHINESE" }, loc.KnownLanguages);
        Assert.Equal("ENGLISH", loc.Language);
    }

    [Fact]
    public void CsvCellsSplitOnCommaOrSemicolonOutsideQuotesWithEscapes()
    {
        PlayerLoop.Reset();
        // The header splits on semicolons and data rows on commas; quoted cells keep their commas
        // and semicolons, a backslash escapes separators and quotes, SHORT has fewer cells than
        // languages, and GREETING appears twice.
        LocalizationManager loc = CreateLocalization(
            "LANGUAGES;ENGLISH;SPANISH\r\n" +
            "GREETING,\"Hello, friend\",\"Hola; amigo\"\r\n" +
            "LINES,One\\nTwo,Uno\\rDos\r\n" +
            "ESCAPED,a\\,b,\\\"c\\\"\r\n" +
            "EMPTY,,vacío\r\n" +
            "SHORT,Only English\r\n" +
            "GREETING,Hi,Hola\r\n");

        // The later GREETING row replaces the earlier one.
        Assert.Equal("Hi", loc.Localize("GREETING"));
        // In the CSV text this is a backslash then n, which becomes a newline; the Spanish
        // backslash-r escape leaves nothing between Uno and Dos.
        Assert.Equal("One\nTwo", loc.Localize("LINES"));
        Assert.Equal("a,b", loc.Localize("ESCAPED"));
        // An empty cell gives an empty string, not the key.
        Assert.Equal("", loc.Localize("EMPTY"));
        // SHORT has no Spanish cell, so in Spanish its key comes back.
        Assert.Equal("Only English", loc.Localize("SHORT"));
        // Mixed-case Spanish selects SPANISH.
        loc.Language = "Spanish";
        Assert.Equal("Hola", loc.Localize("GREETING"));
        Assert.Equal("UnoDos", loc.Localize("LINES"));
        Assert.Equal("\"c\"", loc.Localize("ESCAPED"));
        Assert.Equal("vacío", loc.Localize("EMPTY"));
        Assert.Equal("SHORT", loc.Localize("SHORT"));

        PlayerLoop.Reset();
        // One row mixes separators: a comma after the key, a semicolon between the quoted cells.
        loc = CreateLocalization("LANGUAGES,ENGLISH\nGREETING,\"Hello, friend\";\"x\"\n");
        Assert.Equal("Hello, friend", loc.Localize("GREETING"));

        // Blank lines are skipped and the rows after them still read.
        PlayerLoop.Reset();
        loc = CreateLocalization("LANGUAGES,ENGLISH\n\nPLAY,Play\n\n");
        Assert.Equal("Play", loc.Localize("PLAY"));
    }

    /// <summary>The scene's icon sets: keyboard A is 64x32, controller A is 30x12.</summary>
    private static void AddIconSprites()
    {
        // Creating a setup object gives BaseInst a user info; the keyboard and controller A
        // sprites differ in name and aspect so both the choice of set and the fit can be asserted.
        new BaseGameSetupInfo().userInfo = new BaseUserInfo();
        var icons = new GameObject("Button Icons").AddComponent<UUIButtonIconSprites>();
        icons.keyboardIcons.a = new Sprite { name = "key_return", rect = new Rect(0, 0, 64, 32) };
        icons.xboxOneIcons.a = new Sprite { name = "pad_a", rect = new Rect(0, 0, 30, 12) };
    }

    /// <summary>
    /// Builds a prompt with a 40x40 Icon child, the slot icons are fitted into. T is added while
    /// the object is inactive and its buttonSprite field, found by name in both prompt types, is
    /// set by reflection before activation, so its enable finds the Image.
    /// </summary>
    private static Image AddPrompt<T>(out T prompt) where T : MonoBehaviour
    {
        var go = new GameObject(typeof(T).Name, typeof(RectTransform));
        go.SetActive(false);
        var icon = new GameObject("Icon", typeof(RectTransform), typeof(Image));
        icon.transform.SetParent(go.transform);
        icon.GetComponent<RectTransform>().rect = new Rect(0, 0, 40, 40);
        prompt = go.AddComponent<T>();
        typeof(T).GetField("buttonSprite").SetValue(prompt, icon.GetComponent<Image>());
        go.SetActive(true);
        return icon.GetComponent<Image>();
    }

    /// <summary>
    /// The rect size a fit sets.
    /// </summary>
    private static Vector2 Size(Image image)
    {
        return new Vector2(image.rectTransform.rect.width, image.rectTransform.rect.height);
    }

    [Fact]
    public void J11_PromptIconAndSizeFollowInputType()
    {
        PlayerLoop.Reset();
        AddIconSprites();
        BaseGameSetupInfo.BaseInst.DefaultInputType = InputType.Keyboard;
        Image keyIcon = AddPrompt(out UUIKeyButton key);
        Image labelIcon = AddPrompt(out UUILabelWithButton label);
        // One frame lets both prompts pick their icon for keyboard input.
        PlayerLoop.Frame(Dt);
        Assert.Equal("key_return", keyIcon.sprite.name);
        // 64x32 into 40x40: the width limits, scale 40/64 = 0.625, giving 40x20.
        Assert.Equal(new Vector2(40, 20), Size(keyIcon));
        Assert.Equal("key_return", labelIcon.sprite.name);
        Assert.Equal(new Vector2(40, 20), Size(labelIcon));

        BaseGameSetupInfo.BaseInst.DefaultInputType = InputType.Controller1;
        // One frame in Controller1 switches the label prompt to the controller icon while the key
        // button keeps the keyboard one.
        PlayerLoop.Frame(Dt);
        Assert.Equal("pad_a", labelIcon.sprite.name);
        Assert.Equal("key_return", keyIcon.sprite.name);
        // The key button follows on its next enable, as when its screen shows again.
        key.gameObject.SetActive(false);
        key.gameObject.SetActive(true);
        Assert.Equal("pad_a", keyIcon.sprite.name);
        // 30x12 into the 40x40 slot: the width limits, 4/3.
        Assert.Equal(40f, Size(labelIcon).x, 3);
        Assert.Equal(16f, Size(labelIcon).y, 3);
        Assert.Equal(new Vector2(40, 16), Size(keyIcon));
    }

    [Fact]
    public void IconFitKeepsAspectRoundsOnlyForKeyButtonAndHonoursKeyboardAndForcedTypes()
    {
        PlayerLoop.Reset();
        AddIconSprites();
        // B is tall (12x30) and X flat (30x7), for height-limited fits and rounding.
        UUIButtonIconSprites.Instance.xboxOneIcons.b = new Sprite { name = "pad_b", rect = new Rect(0, 0, 12, 30) };
        UUIButtonIconSprites.Instance.xboxOneIcons.x = new Sprite { name = "pad_x", rect = new Rect(0, 0, 30, 7) };
        // Controller2 uses the same xboxOneIcons set, as pad_a at the end shows.
        BaseGameSetupInfo.BaseInst.DefaultInputType = InputType.Controller2;
        Image keyIcon = AddPrompt(out UUIKeyButton key);
        Image labelIcon = AddPrompt(out UUILabelWithButton label);
        PlayerLoop.Frame(Dt);

        // A tall icon is limited by the height.
        key.keyButtonType = GamepadButtonType.B;
        key.UpdateKeySprite();
        // 12x30 into 40x40: the height limits, scale 40/30, giving 16x40.
        Assert.Equal(new Vector2(16, 40), Size(keyIcon));

        // 30x7 scaled by 4/3 is 40x9.33: the key button rounds, the label does not.
        key.keyButtonType = GamepadButtonType.X;
        key.UpdateKeySprite();
        label.keyButtonType = GamepadButtonType.X;
        label.UpdateKeySprite();
        // 9.333 rounds to 9 for the key button.
        Assert.Equal(new Vector2(40, 9), Size(keyIcon));
        Assert.Equal(9.333f, Size(labelIcon).y, 3);

        // The slot size was taken once, so a smaller icon does not shrink the next fit.
        key.keyButtonType = GamepadButtonType.A;
        key.UpdateKeySprite();
        // A gives 40x16 again, fitted to the 40x40 slot and not to the 40x9 size just set.
        Assert.Equal(new Vector2(40, 16), Size(keyIcon));

        // A forced keyboard type wins over the default, and hides the icon when keyboard icons are off.
        key.forceInputType = InputType.Keyboard;
        key.UpdateKeySprite();
        Assert.Equal("key_return", keyIcon.sprite.name);
        // With keyboard icons off, the forced keyboard type hides the icon object.
        key.showButtonWithKeyboard = false;
        key.UpdateKeySprite();
        Assert.False(keyIcon.gameObject.activeSelf);
        // Invalid clears the forced type, so the default Controller2 applies again: the icon shows
        // and uses pad_a.
        key.forceInputType = InputType.Invalid;
        key.UpdateKeySprite();
        Assert.True(keyIcon.gameObject.activeSelf);
        Assert.Equal("pad_a", keyIcon.sprite.name);
    }
}
