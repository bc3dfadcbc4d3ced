/*
 * Holds a page configuration string for one module.
 */
namespace SCM.WMS7.DTO.Query
{
    public class EquipmentWorkBenchSettingQueryDTO
    {
        public string MODULE { get; set; }
        public string PAGE_CONFIG { get; set; }
    }
}
