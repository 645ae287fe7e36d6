using UnityEngine;

namespace Shared.DebugInfo
{
	/// <summary>
	/// Base for components that draw debug overlays through DebugRender.
	/// </summary>
	public abstract class DebugRenderObj : MonoBehaviour
	{
		/// <summary>
		/// Helper function to show debug information in the Graphical Interface.
		/// When implementing it, MOST of the code should be inside a check like
		///		if (PrefsManager.Instance.PrefsData.DebugMenu)
		/// </summary>
		public abstract void DebugRender();
    }
}
