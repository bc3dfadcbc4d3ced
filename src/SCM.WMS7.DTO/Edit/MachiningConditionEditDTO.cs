/*
 * Holds one row keyed by GUID with a maintenance type and value, a frozen flag as text, and
 * nullable created and updated audit stamps.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class MachiningConditionEditDTO
    {
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string GUID { get; set; }
        public string IS_ACTIVE { get; set; }
        public string MAINTENANCE_TYPE { get; set; }
        public string MAINTENANCE_VALUE { get; set; }
        public string RECEIVING_FROZEN { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
    }
}
