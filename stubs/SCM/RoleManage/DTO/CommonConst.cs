// Stand-in for another system of the suite (SCM.RoleManage.DTO), which can't be had: declared from its uses in src/.
namespace SCM.RoleManage.DTO
{
    public static class CommonConst
    {
        public const string OWNER = "OWNER";
        public const string CUSTOMER = "CUSTOMER";
        public const string VENDOR = "VENDOR";
        public const string CARRIER = "CARRIER";
        public const string Y = "Y";
        public const string STRING_Y = "Y";
        public const string STRING_N = "N";
        public const string STOCK_NUM_3 = "3";
        public const string STOCK_NUM_6 = "6";
    }
}
