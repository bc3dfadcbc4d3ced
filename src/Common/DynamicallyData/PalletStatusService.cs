namespace SCM.WMS7.Service.Common.DynamicallyData
{
    /// <summary>
    /// Produces the status data of the pallets of a shipping container.
    /// </summary>
    public class PalletStatusService
    {
        private SCM.WMS7.Service.Common.Processor.ShippingOrderOptions options;
        private System.DateTime date;
        private string whId;
        private PalletStatusType statusType;
        private string containerId;
        private bool isSync;
        private DynamicallyBindParameter parameter;

        /// <summary>Keeps the shipping order options the status data is produced with.</summary>
        public void SetOptions(SCM.WMS7.Service.Common.Processor.ShippingOrderOptions options)
        {
            this.options = options;
        }

        /// <summary>Keeps the date, warehouse, status type and shipping container the status data is produced for.</summary>
        public void SetData(System.DateTime date, string whId, PalletStatusType statusType, string containerId, bool isSync)
        {
            this.date = date;
            this.whId = whId;
            this.statusType = statusType;
            this.containerId = containerId;
            this.isSync = isSync;
        }

        /// <summary>Keeps the parameters (e.g. SHIPPING_ORDER_ID) the status data is selected by.</summary>
        public void SetParameter(DynamicallyBindParameter parameter)
        {
            this.parameter = parameter;
        }

        /// <summary>
        /// Produces the pallet status data: no pallet status table, its columns or what a status type produces is
        /// shown in this tree.
        /// </summary>
        public void ProduceExc()
        {
            throw new System.NotSupportedException("PalletStatusService.ProduceExc is not in this tree.");
        }
    }
}
