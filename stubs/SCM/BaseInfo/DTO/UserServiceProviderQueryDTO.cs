// Stand-in for another system of the suite (SCM.BaseInfo.DTO), which can't be had: declared from its uses in src/.
namespace SCM.BaseInfo.DTO
{
    public class UserServiceProviderQueryDTO
    {
        public string USERINFO_ID { get; set; }
        public string SP_GID { get; set; }
        public string SP_ID { get; set; }
        public string IS_DEFAULT { get; set; }
    }
}
