// Stand-in for another system of the suite (SCM.Configration.DTO.Edit), which can't be had: declared from its uses in src/.
namespace SCM.Configration.DTO.Edit
{
    public class AttachmentSettingEditDTO
    {
        public string FROM_SYS { get; set; }
        public string MODULE { get; set; }
        public string IS_ACTIVE { get; set; }
        public string GUID { get; set; }
        public string DEFAULT_STATUS { get; set; }
    }
}
