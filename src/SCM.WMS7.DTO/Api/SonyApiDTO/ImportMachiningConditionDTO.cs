/*
 * Holds one imported condition as four strings: a maintenance type and value, an active flag and a
 * receiving-frozen flag.
 */
namespace SCM.WMS7.DTO.Api.SonyApiDTO
{
    public class ImportMachiningConditionDTO
    {
        public string IS_ACTIVE { get; set; }
        public string MAINTENANCE_TYPE { get; set; }
        public string MAINTENANCE_VALUE { get; set; }
        public string RECEIVING_FROZEN { get; set; }
    }
}
