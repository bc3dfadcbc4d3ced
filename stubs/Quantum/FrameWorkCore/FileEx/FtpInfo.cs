// Stand-in for the maker's framework (Quantum.FrameWorkCore.FileEx), which can't be had: declared from its uses in src/.
namespace Quantum.FrameWorkCore.FileEx
{
    public class FtpInfo
    {
    }
}
