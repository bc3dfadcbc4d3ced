/*
 * Carries the order id that an operation flow is set up with.
 */
namespace SCM.WMS7.Service.Common.Processor.OperationFlow
{
    public class OperationFlowOptions
    {
        /// <summary>
        /// 订单ID
        /// </summary>
        public string Id { get; set; }
    }
}
