// Stand-in for the maker's framework (Quantum.FrameWorkCore.CoreDataAccess), which can't be had: declared from its uses in src/.
namespace Quantum.FrameWorkCore.CoreDataAccess
{
    public static class FrameWorkCoreStr
    {
    }
}
