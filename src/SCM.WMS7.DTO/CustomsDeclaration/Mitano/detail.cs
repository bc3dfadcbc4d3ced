/*
 * Task record with lowercase names: task id and status, order id and LPN, all strings.
 */
namespace SCM.WMS7.DTO.CustomsDeclaration.Mitano
{
    public class detail
    {
        public string lpn { get; set; }
        public string orderId { get; set; }
        public string taskId { get; set; }
        public string taskStatus { get; set; }
    }
}
