namespace SCM.WMS7.DTO.Api.QUARETOR
{
    /// <summary>Updates one original shipping order from the order data EHSY sends (QUARETORService.UpdateShippingOrders).</summary>
    public class UpdateShippingOrderProcess
    {
        private QUARETOROrderDTO order;

        public void Init(QUARETOROrderDTO order)
        {
            this.order = order;
        }

        /// <summary>The tree shows only the order id of the EHSY data, not which columns of the order it changes, so
        /// the update is refused here.</summary>
        public void Exceute()
        {
            throw new global::System.NotSupportedException("UpdateShippingOrderProcess.Exceute is not in this tree.");
        }
    }
}
