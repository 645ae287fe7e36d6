/*
 * Start disables the component and destroys it. UpdateUpscalingComponents sets the enabled flag of
 * every listed UpscaleRenderTarget to the value of currentlyUpscaling.
 */
using UnityEngine;

namespace Shared.Render
{
	public class SwitchUpscaleController : MonoBehaviour
	{
		public int maxScreenSizeY = 900;

		public UpscaleRenderTarget[] upscaleComponents;

		bool currentlyUpscaling = false;

		void Start()
		{
			this.enabled = false;
			Object.Destroy(this);
		}

		//----------------------------------------------------------------

		void UpdateUpscalingComponents()
		{
			foreach (UpscaleRenderTarget upscaler in this.upscaleComponents)
			{
				upscaler.enabled = this.currentlyUpscaling;
			}
		}

		//----------------------------------------------------------------
	}
}
