// Stand-in for the maker's framework (Quantum.FrameWorkCore.EFEx.DynamicSearch.ExtendModel), which can't be had: declared from its uses in src/.
namespace Quantum.FrameWorkCore.EFEx.DynamicSearch.ExtendModel
{
    /// <summary>The operations (points) of an order at which device tasks are sent.</summary>
    public static class TaskPoint
    {
        public const string Edit = "Edit";
    }
}
