/*
 * Holds the inputs for generating pick data from rows of v_shipping_pick_list: the shared
 * relatedData cache, the rows, a quantity and an optional unit of measure ID. It also provides a
 * check that the quantity is positive.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Enum;

namespace SCM.WMS7.Service.Common.Processor.GenerateShippingPickProcess
{
    public class ViewPickGenerateDataProcess : IGenerateShippingPickDetailProcess
    {
        IWmsWorkContext unity;
        private CacheShippingOrderRelatedData relatedData;
        decimal pickedQty;
        List<v_shipping_pick_list> pickDatas;
        private string uomId;

        ISkuPackService packSevice;
        public ViewPickGenerateDataProcess(IWmsWorkContext unity, CacheShippingOrderRelatedData relatedData)
        {
            this.unity = unity;
            this.relatedData = relatedData;
        }
        /// <summary>
        /// Only stores its arguments. uomId is null when it is omitted.
        /// </summary>
        public void Init(List<v_shipping_pick_list> pickDatas, decimal pickedQty, string uomId = null)
        {
            this.pickedQty = pickedQty;
            this.pickDatas = pickDatas;
            this.uomId = uomId;
        }



        private void CheckPickQty()
        {
            // Zero and negative quantities are both rejected, and the message shows the given
            // value.
            if (pickedQty <= 0)
            {
                throw new BusinessException(string.Format("拣货量[{0}]必须大于0", pickedQty));
            }
        }
    }
}
