// Stand-in for the maker's framework (Quantum.FrameWorkCore.Common.Constants), which can't be had: declared from its uses in src/.
namespace Quantum.FrameWorkCore.Common.Constants
{
    public static class MessageResource
    {
    }
}
