namespace SCM.WMS7.DTO.Query
{
    public class EquipmentWorkBenchSettingQueryDTO
    {
        public string MODULE { get; set; }
    }
}
