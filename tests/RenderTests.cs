/*
 * Steps the loop in 0.125 s frames and reads the blits Graphics records to check FadeEffect's
 * fades and pixelization, LutColorCorrection's 3D texture, and UpscaleRenderTarget's camera
 * changes. Fades show progress through their quad's color, pixelization through the size of the
 * downsampled blit target, and each finished effect calls its callback once.
 */
using System.Collections.Generic;
using System.Linq;
using Shared.Render;
using UnityEngine;
using Xunit;

public class RenderTests
{
    /// <summary>
    /// A 1 s effect is half done after 4 frames and done after 8.
    /// </summary>
    private const float Dt = 0.125f;

    /// <summary>Runs n frames; gives the blits asked for in the last one.</summary>
    private static List<BlitRecord> Frames(int n)
    {
        // mark is taken before each frame, so after the loop it is the count before the last frame
        // and Since gives only that frame's blits.
        int mark = 0;
        for (int i = 0; i < n; i++)
        {
            mark = Graphics.Blits.Count;
            PlayerLoop.Frame(Dt);
        }
        return Graphics.Blits.Since(mark);
    }

    private static Color QuadColor(FadeEffect fade)
    {
        // The quad's material color holds the fade's current tint and alpha.
        return fade.GetComponentInChildren<MeshRenderer>().material.color;
    }

    /// <summary>The size a frame's image was downsampled to (the pixel size shows as the divisor).</summary>
    private static Vector2 DownsampledSize(List<BlitRecord> blits)
    {
        // The first blit target narrower than the screen is the downsampled image; zero when there
        // is none.
        Texture small = blits.Select(b => b.destination).FirstOrDefault(d => d != null && d.width < Screen.width);
        return small == null ? Vector2.zero : new Vector2(small.width, small.height);
    }

    [Fact]
    public void J12_FadeAndPixelizationRunTheirStatesWithOneCallbackEach()
    {
        PlayerLoop.Reset();
        FadeEffect fade = FadeEffect.Create();
        Camera cam = fade.GetComponent<Camera>();
        int calls = 0;

        fade.FadeToBlack(1f, f => calls++);
        // 4 frames (0.5 s) give alpha 0.5 on both the material and the mesh vertex colors, with
        // the camera on.
        Frames(4);
        Assert.Equal(FadeEffect.State.FadingToColor, fade.CurrState);
        Assert.True(cam.enabled);
        Assert.Equal(0.5f, QuadColor(fade).a);
        Assert.Equal(0.5f, fade.GetComponentInChildren<MeshFilter>().mesh.colors[0].a);
        // At 1 s the quad is opaque black, FullColor, and the callback has run once.
        Frames(4);
        Assert.Equal(FadeEffect.State.FullColor, fade.CurrState);
        Assert.Equal(new Color(0, 0, 0, 1), QuadColor(fade));
        Assert.Equal(1, calls);

        fade.FadeFromBlack(1f, f => calls++);
        // Two frames of a 1 s fade from black are 0.25 s: alpha 1 − 0.25 = 0.75.
        Frames(2);
        Assert.Equal(FadeEffect.State.FadingFromColor, fade.CurrState);
        Assert.Equal(0.75f, QuadColor(fade).a);
        // Once Invisible the camera is off; four more frames add no callback.
        Frames(6);
        Assert.Equal(FadeEffect.State.Invisible, fade.CurrState);
        Assert.False(cam.enabled);
        Assert.Equal(2, calls);
        Frames(4);
        Assert.Equal(2, calls);

        fade.StartPixelization(32, 1f, f => calls++);
        List<BlitRecord> blits = Frames(4);
        Assert.Equal(FadeEffect.State.Pixelizing, fade.CurrState);
        // Exp2 eases in: half way the pixel size is 2 + 30 / 3 = 12, not the linear 17.
        Assert.Equal(new Vector2(160, 90), DownsampledSize(blits));
        blits = Frames(4);
        Assert.Equal(FadeEffect.State.FullyPixelized, fade.CurrState);
        // At the full size of 32: 160 × 12 = 60 × 32 = 1920, and 1080 / 32 = 33.75 gives 33.
        Assert.Equal(new Vector2(60, 33), DownsampledSize(blits));
        Assert.Equal(3, calls);

        fade.StartDepixelization(32, 1f, f => calls++);
        blits = Frames(4);
        Assert.Equal(FadeEffect.State.Depixelizing, fade.CurrState);
        // Half way back the pixel size is again 12, giving 160x90.
        Assert.Equal(new Vector2(160, 90), DownsampledSize(blits));
        blits = Frames(4);
        Assert.Equal(FadeEffect.State.Invisible, fade.CurrState);
        // Once Invisible, no blits are asked for and the camera is off.
        Assert.Empty(blits);
        Assert.False(cam.enabled);
        Assert.Equal(4, calls);
    }

    [Fact]
    public void StartingAnEffectReplacesTheRunningOneAndItsCallback()
    {
        PlayerLoop.Reset();
        FadeEffect fade = FadeEffect.Create();
        int first = 0, second = 0;
        fade.FadeToBlack(1f, f => first++);
        Frames(6);
        // FadeFromColor 0.75 s into FadeToBlack replaces it: the quad jumps to opaque red and the
        // timer restarts at 0.
        fade.FadeFromColor(Color.red, 0.5f, f => second++);
        Assert.Equal(new Color(1, 0, 0, 1), QuadColor(fade));
        Assert.Equal(0f, fade.Timer);
        // 8 frames cover the 0.5 s fade; only the new callback ran, and the replaced one never
        // did.
        Frames(8);
        Assert.Equal(FadeEffect.State.Invisible, fade.CurrState);
        Assert.Equal(0, first);
        Assert.Equal(1, second);
        // Create returns the existing effect rather than a second one.
        Assert.Same(fade, FadeEffect.Create());
    }

    [Fact]
    public void SceneEffectObjectFadesWithItsOwnQuadOrABuiltOne()
    {
        // Runs once without a quad child, so the effect must build one, and once with a child
        // quad.
        foreach (bool ownQuad in new[] { false, true })
        {
            PlayerLoop.Reset();
            var go = new GameObject("Fade Effect", typeof(Camera));
            // The object is inactive while FadeEffect is added, so it starts up on activation.
            go.SetActive(false);
            if (ownQuad)
                new GameObject("Quad", typeof(MeshFilter), typeof(MeshRenderer)).transform.SetParent(go.transform);
            FadeEffect fade = go.AddComponent<FadeEffect>();
            go.SetActive(true);
            Frames(1);

            int calls = 0;
            fade.FadeToBlack(0.5f, f => calls++);
            // Two frames (0.25 s) of a 0.5 s fade: alpha 0.5.
            Frames(2);
            Assert.Equal(0.5f, fade.GetComponentInChildren<MeshFilter>().mesh.colors[0].a);
            Frames(2);
            Assert.Equal(new Color(0, 0, 0, 1), QuadColor(fade));
            Assert.Equal(1, calls);
        }
    }

    /// <summary>A 512x64 strip of 32 slices; every texel holds its own image coordinates.</summary>
    private static Texture2D LutStrip()
    {
        // 16 columns by 2 rows of 32x32 slices; red is x/511 and green y/63, so each cube texel
        // can be matched back to its image position.
        var image = new Texture2D(512, 64, TextureFormat.RGB24, false);
        var pixels = new Color[512 * 64];
        for (int y = 0; y < 64; y++)
            for (int x = 0; x < 512; x++)
                pixels[x + y * 512] = new Color(x / 511f, y / 63f, 0f, 1f);
        image.SetPixels(pixels);
        return image;
    }

    [Fact]
    public void J13_LutBuiltOnMaterialAndUpscaleSetsCameraThenSwitchControllerLeaves()
    {
        PlayerLoop.Reset();
        var camGo = new GameObject("Main Camera", typeof(Camera));
        camGo.SetActive(false);
        var lut = camGo.AddComponent<LutColorCorrection>();
        lut.lutImage = LutStrip();
        lut.lutShader = Shader.Find("Hidden/LutColorCorrection");
        var upscale = camGo.AddComponent<UpscaleRenderTarget>();
        upscale.upscaleShader = Shader.Find("Hidden/Upscale");
        var rectSeen = camGo.AddComponent<CameraRectProbe>();
        camGo.AddComponent<SwitchUpscaleController>().upscaleComponents = new[] { upscale };
        camGo.SetActive(true);
        Camera cam = camGo.GetComponent<Camera>();

        List<BlitRecord> blits = Frames(1);
        // The blit using the LUT shader carries the built 3D texture and its parameters.
        Material lutMat = blits.First(b => b.material != null && b.material.shader == lut.lutShader).material;
        var lut3D = (Texture3D)lutMat.GetTexture("_LutTexture");
        Assert.Equal(new[] { 32, 32, 32 }, new[] { lut3D.width, lut3D.height, lut3D.depth });
        Assert.Equal(TextureWrapMode.Clamp, lut3D.wrapMode);
        // 31/32 spans 31 of the 32 texels and 1/64 is half of one texel.
        Assert.Equal(31f / 32f, lutMat.GetFloat("_Scale"));
        Assert.Equal(1f / 64f, lutMat.GetFloat("_Offset"));

        // While rendering, the camera draws into a 0.8 rect centred by (1 − 0.8) / 2 = 0.1.
        AssertRect(new Rect(0.1f, 0.1f, 0.8f, 0.8f), rectSeen.rect);
        // The field of view widens from 60 to 2·atan(tan 30° / 0.8) ≈ 71.635.
        Assert.Equal(71.635f, cam.fieldOfView, 2);
        // The last blit upscales with the same downscale and offset.
        Material upMat = blits.Last().material;
        Assert.Equal(0.8f, upMat.GetFloat("_Downscale"));
        Assert.Equal(0.1f, upMat.GetVector("_Offset").x, 5);
        Assert.Equal(0.1f, upMat.GetVector("_Offset").y, 5);
        // After the frame the camera rect is full again, and the Switch controller has removed
        // itself and left the upscale enabled.
        Assert.Equal(new Rect(0, 0, 1, 1), cam.rect);
        Assert.Null(camGo.GetComponent<SwitchUpscaleController>());
        Assert.True(upscale.enabled);

        upscale.downscale = 0.2f;
        PlayerLoop.Frame(Dt);
        // A downscale of 0.2 still gives a 0.5 rect, centred at (1 − 0.5) / 2 = 0.25.
        AssertRect(new Rect(0.25f, 0.25f, 0.5f, 0.5f), rectSeen.rect);
        upscale.enabled = false;
        // Disabling the upscale restores the 60 degree field of view.
        Assert.Equal(60f, cam.fieldOfView);
    }

    private static void AssertRect(Rect expected, Rect actual)
    {
        // Compares x, y, width and height within 1e-5.
        Assert.Equal(new[] { expected.x, expected.y, expected.width, expected.height }, new[] { actual.x, actual.y, actual.width, actual.height }, (a, b) => Mathf.Abs(a - b) < 1e-5f);
    }

    /// <summary>
    /// Records the camera rect at pre-render, while the upscale's smaller rect is in place.
    /// </summary>
    private class CameraRectProbe : MonoBehaviour
    {
        public Rect rect;
        private void OnPreRender() { rect = GetComponent<Camera>().rect; }
    }

    [Fact]
    public void LutSliceZIsReadFromColumnZMod16AndRowZDiv16()
    {
        PlayerLoop.Reset();
        var camGo = new GameObject("Main Camera", typeof(Camera));
        camGo.SetActive(false);
        var lut = camGo.AddComponent<LutColorCorrection>();
        lut.lutImage = LutStrip();
        lut.lutShader = Shader.Find("Hidden/LutColorCorrection");
        camGo.SetActive(true);
        // With only the LUT on this camera, the first blit carries its material.
        Color[] cube = ((Texture3D)Frames(1)[0].material.GetTexture("_LutTexture")).GetPixels();

        Color[] image = lut.lutImage.GetPixels();
        foreach (var (i, j, z) in new[] { (0, 0, 0), (31, 0, 15), (3, 5, 16), (7, 31, 20), (31, 31, 31) })
        {
            // Slice z is the 32x32 block at column z % 16, row z / 16: z = 20, i = 7, j = 31 reads
            // image x 4·32+7 = 135, y 1·32+31 = 63. The cube is laid out x first, then y by 32,
            // then z by 1024.
            int imageX = (z % 16) * 32 + i, imageY = (z / 16) * 32 + j;
            Assert.Equal(image[imageX + imageY * 512], cube[i + j * 32 + z * 1024]);
        }
    }

    [Fact]
    public void LutWithoutImageOrShaderWarnsAndDisablesItself()
    {
        PlayerLoop.Reset();
        var camGo = new GameObject("Main Camera", typeof(Camera));
        var noImage = camGo.AddComponent<LutColorCorrection>();
        noImage.lutShader = Shader.Find("Hidden/LutColorCorrection");
        var noShader = camGo.AddComponent<LutColorCorrection>();
        noShader.lutImage = LutStrip();
        // Missing image or shader: no blits in the frame, and both components disabled themselves.
        Assert.Empty(Frames(1));
        Assert.False(noImage.enabled);
        Assert.False(noShader.enabled);
    }
}
