/*
 * Groups shipping detail lines by customer and SKU for wave generation and stamps each resulting
 * entry with the group's CUSTOMER_ID. Summing and assignment lists come from
 * WaveGenerateProcessDataBase.
 */
using System;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Outbound.Wave;

namespace SCM.WMS7.Service.Common.WaveGenerateProcessData
{
    public class WaveCustomerGenerateProcessData : WaveGenerateProcessDataBase
    {
        protected override Func<v_shipping_detail_list, string> GroupKey => n => CommonMethod.GenerateUniqueKey(n.CUSTOMER_ID, n.SKU_ID);

        protected override WaveOrderDistributeInfo FillGroupField(v_shipping_detail_list item, WaveOrderDistributeInfo waveOrderDistributeInfo)
        {
            waveOrderDistributeInfo.CUSTOMER_ID = item.CUSTOMER_ID;
            return waveOrderDistributeInfo;
        }
    }
}
