// Stand-in for the maker's framework (Quantum.FrameWorkCore.FileEx.QuantumFile), which can't be had: declared from its uses in src/.
namespace Quantum.FrameWorkCore.FileEx.QuantumFile
{
    public class QuantumFtp
    {
    }
}
