/*
 * Groups shipping detail lines by SKU alone, merging lines from every order and customer into one
 * entry per SKU_ID. Totals and assignments come from WaveGenerateProcessDataBase.
 */
using System;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Outbound.Wave;
namespace SCM.WMS7.Service.Common.WaveGenerateProcessData
{
    public class WaveSkuGenerateProcessData: WaveGenerateProcessDataBase
    {
        protected override Func<v_shipping_detail_list, string> GroupKey => n =>  n.SKU_ID;
        protected override WaveOrderDistributeInfo FillGroupField(v_shipping_detail_list item, WaveOrderDistributeInfo waveOrderDistributeInfo)
        {
            waveOrderDistributeInfo.SKU_ID = item.SKU_ID;
            return waveOrderDistributeInfo;
        }
    }
}
