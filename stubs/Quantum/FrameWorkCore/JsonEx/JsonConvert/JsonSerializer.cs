// Stand-in for the maker's framework (Quantum.FrameWorkCore.JsonEx.JsonConvert), which can't be had: declared from its uses in src/.
namespace Quantum.FrameWorkCore.JsonEx.JsonConvert
{
    public class JsonSerializer
    {
    }
}
