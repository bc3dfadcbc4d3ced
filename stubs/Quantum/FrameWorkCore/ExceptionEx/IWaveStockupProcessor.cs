// Stand-in for the maker's framework (Quantum.FrameWorkCore.ExceptionEx), which can't be had: declared from its uses in src/.
namespace Quantum.FrameWorkCore.ExceptionEx
{
    public interface IWaveStockupProcessor
    {
    }
}
