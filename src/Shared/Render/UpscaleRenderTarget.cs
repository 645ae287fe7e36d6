using UnityEngine;

namespace Shared.Render
{
	[RequireComponent(typeof(Camera))]
	public class UpscaleRenderTarget : MonoBehaviour
	{
		/// <summary>
		/// Below half resolution the upscale would blur too much, so downscale is clamped to the
		/// range 0.5..1.
		/// </summary>
		public const float MinDownscale = 0.5f;

		public Shader upscaleShader;

		private Material upscaleMat;
		private Camera cam;
		private float fov;

		// 0.5 will look the same as installing a viewport 50% smaller
		// this is just like that, but filtering the resultant image
		// to upscale it from 50% of the screen resolution to the
		// full resolution
		// 1 is maximum resolution (no upscaling)
		public float downscale = 0.8f;
		private float scale = 1.0f;
		private Vector2 offset = new Vector2(0, 0);

		//----------------------------------------------------------------

		void Start()
		{
			this.upscaleMat = new Material(upscaleShader);
			this.cam = GetComponent<Camera>();
			this.fov = this.cam.fieldOfView;
		}

		/// <summary>
		/// Restores the full viewport and original FOV, because OnPreRender leaves both changed.
		/// </summary>
		void OnDisable()
		{
			if (this.cam != null)
			{
				// Clear stuff we changed
				this.cam.fieldOfView = this.fov;
				this.cam.rect = new Rect(0, 0, 1, 1);
			}
		}

		/// <summary>
		/// The material is made in Start, so it goes with the component.
		/// </summary>
		void OnDestroy()
		{
			Destroy(this.upscaleMat);
		}

		//----------------------------------------------------------------

		void OnPreRender()
		{
			this.scale = Mathf.Clamp(this.downscale, MinDownscale, 1.0f);
			float margin = 0.5f * (1.0f - this.scale);
			this.offset = new Vector2(margin, margin);
			// Centres a smaller viewport, e.g. a scale of 0.8 gives a margin of 0.1 on each side.
			this.cam.rect = new Rect(margin, margin, this.scale, this.scale);

			// Calculate the new FOV using trigonometry
			const float ratio = 0.5f * (Mathf.PI / 180.0f);
			// The FOV is widened so the shrunk viewport still covers the original view: tan(new/2)
			// = tan(old/2) / scale, so 60 degrees at 0.8 becomes about 71.7 degrees.
			float tanNF = Mathf.Tan(ratio * this.fov) / this.scale;
			float nfRads = 2.0f * Mathf.Atan(tanNF);
			float newFov = (180.0f / Mathf.PI) * nfRads;
			this.cam.fieldOfView = newFov;
		}

		void OnRenderImage(RenderTexture source, RenderTexture destination)
		{
			// The rect is restored before the blit so the shader's output fills the whole screen.
			this.cam.rect = new Rect(0, 0, 1, 1);
			this.upscaleMat.SetFloat("_Downscale", this.scale);
			this.upscaleMat.SetVector("_Offset", this.offset);
			Graphics.Blit(source, destination, upscaleMat, 0);
		}
	}
}
