namespace SCM.WMS7.DTO.Query
{
    public class DataDefaultRuleSettingQueryDTO
    {
        public string GUID { get; set; }
    }
}
