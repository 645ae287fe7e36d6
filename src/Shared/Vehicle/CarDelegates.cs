namespace Shared.Vehicle
{
    //Car delegate
    public delegate void CarDelegate(Car car);

    //Collision enter stay
    public delegate void CollisionEventDelegate(UnityEngine.Collision collision, Car car);

    //Drift finished
    public delegate void DriftFinishedDelegate(Car car, float timeDrifting);
}
