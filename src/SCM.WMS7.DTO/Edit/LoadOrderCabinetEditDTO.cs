/*
 * Holds the cabinet fields of a load order; every property except ZCZBZL also appears, with the
 * same name and type, on LoadOrderEditDTO.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class LoadOrderCabinetEditDTO
    {
        public string DRIVER_NAME { get; set; }
        public string DRIVER_TEL { get; set; }
        public string LD_CONTAINER { get; set; }
        public string LOAD_ID { get; set; }
        public string LOAD_UDF10 { get; set; }
        public string LOAD_UDF5 { get; set; }
        public string LOAD_UDF6 { get; set; }
        public string VIN_NUMBER { get; set; }
        public string ZCZBZL { get; set; }
    }
}
