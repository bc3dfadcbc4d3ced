// Stand-in for the maker's framework (Quantum.FrameWorkCore.WebUI), which can't be had: declared from its uses in src/.
namespace Quantum.FrameWorkCore.WebUI
{
    public static class Base
    {
    }
}
