/*
 * Base for components that GameObjectPool resets on every Pop before handing the object out.
 */
using UnityEngine;

namespace Shared
{
	public abstract class ResetteableComp : MonoBehaviour
	{
		public abstract void Reset();
	}
}
