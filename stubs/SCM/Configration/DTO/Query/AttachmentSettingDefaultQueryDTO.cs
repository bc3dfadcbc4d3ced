// Stand-in for another system of the suite (SCM.Configration.DTO.Query), which can't be had: declared from its uses in src/.
namespace SCM.Configration.DTO.Query
{
    public class AttachmentSettingDefaultQueryDTO
    {
        public string FIXED_DEFAULT_VALUE { get; set; }
        public string FIELD { get; set; }
        public string FROM_FIELD { get; set; }
        public string FROM_TABLE_NAME { get; set; }
        public string TABLE_NAME { get; set; }
        public string IS_MUST_EVALUATION { get; set; }
        public string PARENT_GUID { get; set; }
    }
}
