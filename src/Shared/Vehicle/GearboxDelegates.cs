namespace Shared.Vehicle
{
    //Changing gear state
    public delegate void GearboxDelegate(Gearbox gearbox);
}
