// Stand-in for the maker's framework (Quantum.FrameWorkCore), which can't be had: the flag values as the
// tables store them (compared with and assigned to string columns such as IS_OK, IS_ACTIVE, STATUS).
namespace Quantum.FrameWorkCore
{
    public static class YesOrNo
    {
        public const string Y = "Y";
        public const string N = "N";
        public const string Yes = "Y";
        public const string No = "N";
        public const string YES = "Y";
        public const string NO = "N";
        /// <summary>A row in good order (an LPN's STATUS).</summary>
        public const string OK = "OK";
    }
}
