/*
 * Drives a wheel's visual parts from outside calls. Init records where the suspension bone sits
 * relative to this transform, and UpdateSuspension puts the bone back at that offset.
 * UpdateTurning replaces the turning element's local rotation with a single-axis steering angle
 * and copies it to a FakeHierarchy on that element if one exists. Init must run before
 * UpdateSuspension, or the bone is moved to this transform's origin.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class WheelVisualInfo : MonoBehaviour
{
    public enum SteerAxis { X, Y, Z };

    public Transform wheel;
    public Transform brake;
    public Transform brakePad;

    public SteerAxis steerAxis = SteerAxis.Z;
    public Transform suspensionBone;
    Vector3 defaultSuspensionBonePos = new Vector3(0, 0, 0);

    public Transform turningElem;

    Transform spinParent;
    public Transform SpinParent
    {
        get { return spinParent; }
    }

    public void Init(Transform spinParent)
    {
        this.spinParent = spinParent;
        if (suspensionBone != null)
        {
            // Stored in this transform's local space, so later calls follow this object's
            // movement.
            defaultSuspensionBonePos = transform.InverseTransformPoint(suspensionBone.position);
        }
    }

    public void UpdateSuspension()
    {
        if (suspensionBone != null)
        {
            Vector3 worldPos = transform.TransformPoint(defaultSuspensionBonePos);
            suspensionBone.position = worldPos;
        }
    }

    public void UpdateTurning(float turningAngleDegs)
    {
        if(turningElem != null)
        {
            // The other two axes are reset to zero, so any earlier local rotation of the turning
            // element is replaced. For example, SteerAxis.Y with 15 gives (0, 15, 0).
            Vector3 euler = new Vector3(0.0f, 0.0f, 0.0f);

            switch (steerAxis)
            {
                case SteerAxis.X:
                    euler.x = turningAngleDegs;
                    break;
                case SteerAxis.Y:
                    euler.y = turningAngleDegs;
                    break;
                case SteerAxis.Z:
                    euler.z = turningAngleDegs;
                    break;
            }

            turningElem.localEulerAngles = euler;

            Shared.Render.FakeHierarchy turnFakeHierarchy = turningElem.GetComponent<Shared.Render.FakeHierarchy>();
            if(turnFakeHierarchy != null)
            {
                turnFakeHierarchy.ExtraRotation = turningElem.localRotation;
            }
        }
    }
}
