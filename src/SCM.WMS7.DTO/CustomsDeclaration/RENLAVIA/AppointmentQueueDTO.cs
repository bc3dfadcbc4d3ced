/*
 * Holds only the QueueDockId string.
 */
namespace SCM.WMS7.DTO.CustomsDeclaration.RENLAVIA
{
    public class AppointmentQueueDTO
    {
        public string QueueDockId { get; set; }
    }
}
