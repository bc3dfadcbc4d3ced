// Stand-in for another system of the suite (SCM.RoleManage.DTO), which can't be had: declared from its uses in src/.
// The yes/no flag values the suite stores in its Y/N columns (the files compare them with string columns).
namespace SCM.RoleManage.DTO
{
    public static class YESORNO
    {
        public const string Y = "Y";
        public const string N = "N";
        public const string NO = N;
    }
}
