/*
 * Declares write-only updates on shipping orders and waves: a waybill number set by shipping order
 * ID, and carrier fields and total gross weight refreshed by wave ID.
 */
namespace SCM.WMS7.Service.IService.CustomsDeclaration
{
    public interface ILMMYService
    {
        /// <summary>
        /// 根据发运单id且子包号为空更改其子包号
        /// </summary>
        /// <param name="shippingOrderID"></param>
        /// <param name="wayBillNo"></param>
        void SetWayBillNoByShippingOrderID(string shippingOrderID, string wayBillNo);

        void WaveModifyCarrierUpdateFields(string waveId);

        void UpdateTotalGrossWGTByWaveId(string waveId);

    }
}
