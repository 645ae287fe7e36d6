namespace Shared.Vehicle
{
}
