// Stand-in for the maker's framework (Quantum.FrameWorkCore.EFEx.DynamicSearch.ExtendModel), which can't be had: declared from its uses in src/.
namespace Quantum.FrameWorkCore.EFEx.DynamicSearch.ExtendModel
{
    /// <summary>The yes/no flags of the Y/N columns.</summary>
    public static class CommonVariable
    {
        public const string YES = "Y";

        public const string NO = "N";
    }
}
