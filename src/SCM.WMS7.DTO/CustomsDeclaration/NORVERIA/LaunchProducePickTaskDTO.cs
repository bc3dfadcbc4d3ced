/*
 * Names an order and a whole-number int quantity for the task.
 */
namespace SCM.WMS7.DTO.CustomsDeclaration.NORVERIA
{
    public class LaunchProducePickTaskDTO
    {
        public string ORDER_ID { get; set; }
        public int QTY { get; set; }
    }
}
