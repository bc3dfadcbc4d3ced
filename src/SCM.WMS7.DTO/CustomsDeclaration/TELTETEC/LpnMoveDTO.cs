/*
 * Describes moving one LPN from one LpnPosition to another, along with the type of device that
 * performs the move.
 */
namespace SCM.WMS7.DTO.CustomsDeclaration.TELTETEC
{
    public class LpnMoveDTO
    {
        public LpnPosition FROM_POSITION { get; set; }
        public string LPN_ID { get; set; }
        public LpnPosition TO_POSITION { get; set; }
        public string OPERATION_DEVICE_TYPE { get; set; }
    }
}
