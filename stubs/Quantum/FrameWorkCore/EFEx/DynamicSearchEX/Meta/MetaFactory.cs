// Stand-in for the maker's framework (Quantum.FrameWorkCore.EFEx.DynamicSearchEX.Meta), which can't be had: declared from its uses in src/.
namespace Quantum.FrameWorkCore.EFEx.DynamicSearchEX.Meta
{
    public class MetaFactory
    {
    }
}
