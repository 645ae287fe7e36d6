/*
 * Makes this object follow a parent transform as if it were parented to it, without changing the
 * real hierarchy. Start stores the object's position and orientation in the parent's local space;
 * each LateUpdate puts them back in world space and then applies ExtraRotation.
 */
using UnityEngine;

namespace Shared.Render
{
	public class FakeHierarchy : MonoBehaviour
	{
		public Transform parent;

		Vector3 localTranslation;
		Quaternion localRotation;
		Quaternion extraRotation = Quaternion.identity;

		public Quaternion ExtraRotation
		{
			get { return extraRotation; }
			set { extraRotation = value; }
		}

		void Start()
		{
			// Start throws if parent is null, because the local offset is measured from it.
			localTranslation = parent.InverseTransformPoint(transform.position);
			Vector3 forward = parent.InverseTransformVector(transform.forward);
			Vector3 up = parent.InverseTransformVector(transform.up);
			forward.Normalize();
			up.Normalize();
			localRotation = Quaternion.LookRotation(forward, up);
		}

		void LateUpdate()
		{
			transform.position = parent.TransformPoint(localTranslation);
			// ExtraRotation is applied last, in the object's own local frame.
			transform.rotation = parent.rotation * localRotation * extraRotation;
		}
	}
}
