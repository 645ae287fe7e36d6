/*
 * Exposes a readable and writable value of type T for interpolation code.
 */
namespace Shared.Maths
{
    public interface IInterpolableComponent<T>
    {
        T InterpolableElem
        {
            get;
            set;
        }
    }
}
