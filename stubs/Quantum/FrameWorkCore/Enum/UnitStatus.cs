// Stand-in for the maker's framework (Quantum.FrameWorkCore.Enum), which can't be had: declared from its uses in src/.
namespace Quantum.FrameWorkCore.Enum
{
    public enum UnitStatus
    {
        NotBind,
    }
}
