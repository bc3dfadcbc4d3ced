/*
 * Holds the two JSON layers of a device response, where ResponseMessage wraps the vehicle code.
 */
namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen
{
    public class TaskResponseDTO
    {
        public string ResponseMessage { get; set; }
    }

    public class ResponseMessageDTO
    {
        /// <summary>
        /// 车牌号
        /// </summary>
        public string VehicleCode { get; set; }
    }
}
