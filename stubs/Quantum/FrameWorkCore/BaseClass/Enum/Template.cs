// Stand-in for the maker's framework (Quantum.FrameWorkCore.BaseClass.Enum), which can't be had: declared from its uses in src/.
namespace Quantum.FrameWorkCore.BaseClass.Enum
{
    public static class Template
    {
    }
}
