// Stand-in for the maker's framework (Quantum.Applications), which can't be had: yes/no of a logical check
// as stored in string flags (IS_OK, IS_RECEIVED).
namespace Quantum.Applications
{
    public static class LogicalStatus
    {
        public const string Sure = "Y";
        public const string NotSure = "N";
    }
}
