// Stand-in for another system of the suite (SCM.Cloud.DTO), which can't be had: one workstation (a tenant's
// use of one system of the suite) as the tenant service lists it.
namespace SCM.Cloud.DTO
{
    public class DTO_USER_WORKSTATIONS_INFO
    {
        public string TT_ID { get; set; }
        public string TT_NAME { get; set; }
        public string SYS_ID { get; set; }
    }
}
