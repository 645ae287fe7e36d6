/*
 * Builds a 32x32x32 3D colour lookup texture from a 2D LUT image and applies it to the camera
 * image through lutShader. Start disables the component when the image or shader is missing, or
 * when reading the image throws. The image is read as 32 square slices of 32x32 pixels, laid out
 * 16 per row; each slice becomes one blue slice of the 3D texture.
 */
using UnityEngine;

namespace Shared.Render
{
	public class LutColorCorrection : MonoBehaviour
	{
		// 32 entries per side, 16 squares per row
		public const int LutSize = 32;
		public const int NumLutsPerRow = 16;

		public Texture2D lutImage;
		public Shader lutShader;

		Texture3D lutTexture;
		Material mat;

		void Start()
		{
			// If either the shader or the texture are not valid, cancel the effect
			if (lutImage == null || lutShader == null)
			{
				Logger.LogWarning(LogChannels.Render,"Error with lut post-process: either the shader or the image are not valid");
				this.lutTexture = null;
				this.enabled = false;
				return;
			}

			this.mat = new Material(lutShader);

			try
			{
				// Only these uncompressed formats are accepted without a warning; any other format
				// still gets read.
				if (lutImage.format != TextureFormat.ARGB32 &&
					lutImage.format != TextureFormat.RGB24 && lutImage.format != TextureFormat.RGBA32)
				{
					Logger.LogWarning("You're using a compressed image to read the lut. That's gonna generate weird results. For optimal results change the texture format to \"Automatic Truecolor\" please");
				}

				CreateLutTexture();
			}
			catch (System.Exception e)
			{
				Logger.LogWarning(LogChannels.Render, "Error building lut texture: " + e.ToString());
				Logger.LogWarning(LogChannels.Render, "Maybe the texture is not readable?");
				// Without the LUT on the material the blit would give wrong colours, so cancel the effect
				this.enabled = false;
			}
		}

		/// <summary>
		/// The material and the 3D texture are made at runtime, so they go with the component.
		/// </summary>
		void OnDestroy()
		{
			Destroy(this.mat);
			Destroy(this.lutTexture);
		}

		void OnRenderImage(RenderTexture source, RenderTexture dest)
		{
			Graphics.Blit(source, dest, this.mat);
		}

		void CreateLutTexture()
		{
			Color[] pixels = new Color[LutSize * LutSize * LutSize];
			Color[] texturePixels = this.lutImage.GetPixels();

			for (int z = 0; z < LutSize; ++z)
			{
				// For example, slice 17 starts at x = 1 * 32 = 32 and y = 1 * 32 = 32, so the
				// image must be at least 512x64 pixels.
				int x = (z % NumLutsPerRow) * LutSize;
				int y = (z / NumLutsPerRow) * LutSize;
				int indexZ = z * LutSize * LutSize;

				ReadLutSquare(texturePixels, x, y, this.lutImage.width, pixels, indexZ);
			}

			this.lutTexture = new Texture3D(LutSize, LutSize, LutSize, TextureFormat.ARGB32, false);
			this.lutTexture.wrapMode = TextureWrapMode.Clamp;
			this.lutTexture.SetPixels(pixels);
			this.lutTexture.Apply();

			this.mat.SetTexture("_LutTexture", this.lutTexture);
			// Scale 31/32 and offset 1/64 map the colour range 0..1 onto texel centres, so 0
			// samples the first texel and 1 the last without clamping into an edge.
			this.mat.SetFloat("_Scale", (LutSize - 1f) / LutSize);
			this.mat.SetFloat("_Offset", 1f / (2f * LutSize));
		}

		void ReadLutSquare(Color[] texturePixels, int x, int y, int textureWidth, Color[] pixels, int index)
		{
			for (int j = 0; j < LutSize; ++j)
			{
				for (int i = 0; i < LutSize; ++i)
				{
					// Data is already assumed to be in 2D blue-based lut
					int outInd = j * LutSize + i;
					int outputArrayIndex = index + outInd;
					// The source index is row-major within the whole image, while the destination
					// is row-major within one 32x32 slice.
					int inTextureInd = (x + i) + (y + j) * textureWidth;
					pixels[outputArrayIndex] = texturePixels[inTextureInd];
				}
			}
		}

		void CreateIdentityLut()
		{
			this.lutTexture = new Texture3D(LutSize, LutSize, LutSize, TextureFormat.ARGB32, false);
			Color[] pixels = new Color[LutSize * LutSize * LutSize];
			float colStep = 1.0f / (LutSize - 1f);

			for (int r = 0; r < LutSize; ++r)
			{
				for (int g = 0; g < LutSize; ++g)
				{
					for (int b = 0; b < LutSize; ++b)
					{
						pixels[r + g * LutSize + b * LutSize * LutSize] = new Color((r * 1.0f) * colStep, (g * 1.0f) * colStep, (b * 1.0f) * colStep, 1.0f);
					}
				}
			}

			this.lutTexture.SetPixels(pixels);
			this.lutTexture.wrapMode = TextureWrapMode.Clamp;
			this.lutTexture.Apply();
		}
	}
}
