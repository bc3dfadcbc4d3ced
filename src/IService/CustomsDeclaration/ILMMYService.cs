namespace SCM.WMS7.Service.IService.CustomsDeclaration
{
    /// <summary>
    /// Carries waybill, carrier and weight data between waves and their shipping orders.
    /// </summary>
    public interface ILMMYService
    {
        /// <summary>
        /// 根据出货订单查询批次绑定的运单并保存
        /// </summary>
        /// <param name="shippingOrderID"></param>
        /// <param name="wayBillNo"></param>
        void SetWayBillNoByShippingOrderID(string shippingOrderID, string wayBillNo);
        /// <summary>
        /// 根据波次明细车牌号、运输单号、司机姓名 更新波次对应的出货订单扩展字段
        /// </summary>
        /// <param name="waveId"></param>
        void WaveModifyCarrierUpdateFields(string waveId);
        /// <summary>
        /// 修改更新波次订单扩展表重量
        /// </summary>
        /// <param name="waveId"></param>
        void UpdateTotalGrossWGTByWaveId(string waveId);
    }
}
