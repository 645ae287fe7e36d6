/*
 * Each frame, while a reference is set, copies that transform's world position and rotation, and
 * optionally its local scale, onto this object. Reset clears the reference, so a reused pooled
 * object stops following it.
 */
using UnityEngine;

namespace Shared
{
	public class ObjectBinder : ResetteableComp
	{
		public Transform referenceObj;

		public bool bindPosition = true;
		public bool bindRotation = true;
		public bool bindScale = false;

		void Update()
		{
			if(referenceObj)
			{
				if(bindPosition)
				{
					transform.position = referenceObj.position;
				}
				if(bindRotation)
				{
					transform.rotation = referenceObj.rotation;
				}
				if(bindScale)
				{
					// Copies localScale, not world scale, so the visible sizes differ when the two
					// parents are scaled differently.
					transform.localScale = referenceObj.localScale;
				}
			}
		}

		public override void Reset()
		{
			referenceObj = null;
		}
	}
}
