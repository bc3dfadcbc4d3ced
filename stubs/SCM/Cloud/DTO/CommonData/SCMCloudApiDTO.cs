// Stand-in for another system of the suite (SCM.Cloud.DTO.CommonData), which can't be had: declared from its uses in src/.
namespace SCM.Cloud.DTO.CommonData
{
    public class SCMCloudApiDTO
    {
        public string udfButtonId { get; set; }
        public string ttId { get; set; }
    }
}
