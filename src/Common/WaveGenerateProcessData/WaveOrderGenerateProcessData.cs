/*
 * Groups shipping detail lines by shipping order and SKU, so each order's lines for one SKU merge
 * into one entry stamped with that SHIPPING_ORDER_ID. Totals come from
 * WaveGenerateProcessDataBase.
 */
using System;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Outbound.Wave;




namespace SCM.WMS7.Service.Common.WaveGenerateProcessData
{
    public class WaveOrderGenerateProcessData : WaveGenerateProcessDataBase
    {
        protected override Func<v_shipping_detail_list, string> GroupKey => n => CommonMethod.GenerateUniqueKey(n.SHIPPING_ORDER_ID,n.SKU_ID);

        protected override WaveOrderDistributeInfo FillGroupField(v_shipping_detail_list item, WaveOrderDistributeInfo waveOrderDistributeInfo)
        {
            waveOrderDistributeInfo.SHIPPING_ORDER_ID = item.SHIPPING_ORDER_ID;
            return waveOrderDistributeInfo;
        }
    }
}
