/*
 * Declares the parameterless callback type used for debug rendering.
 */
namespace Shared.DebugInfo
{
    public delegate void DebugRenderDelegate();
}
