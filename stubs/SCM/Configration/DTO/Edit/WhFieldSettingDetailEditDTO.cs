// Stand-in for another system of the suite (SCM.Configration.DTO.Edit), which can't be had: declared from its uses in src/.
namespace SCM.Configration.DTO.Edit
{
    public class WhFieldSettingDetailEditDTO
    {
        public string IS_FORBID_EDIT { get; set; }
        public string TTID { get; set; }
        public string WH_TABLE_NAME { get; set; }
        public string IS_FORBID_COVER { get; set; }
        public string WH_FIELD_NAME { get; set; }
    }
}
