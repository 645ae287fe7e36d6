/*
 * Contract for pooled objects: reset for reuse and notification on release.
 */
namespace Shared {

    public interface IBasicPoolObj {
        void Reset();

        void Released();
    }
}
