/*
 * A buffer zone code, a device type and a UDF8 value, all strings.
 */
namespace SCM.WMS7.DTO.CustomsDeclaration.SolnoRen
{
    public class ContainerShippingGenerateWcSTaskDTO
    {
        public string BUFFER_ZONE_CODE { get; set; }
        public string DEVICE_TYPE { get; set; }
        public string UDF8 { get; set; }
    }
}
