/*
 * Builds manual over-quantity stockup details for one shipping order line. One ShippingWaveService
 * is set up per call, either from the given wave or from a placeholder wave and template, and its
 * rules are prepared once. Each requested stock row then runs its own manual SKU strategy against
 * the inventory matched by that row. The strategies share the service and pass the allocation map
 * from one to the next. New stockups are returned and the exceed-stockup previews are collected in
 * a field.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy;

namespace SCM.WMS7.Service
{
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {
        private List<shipping_stockup_detail> GenerateManualExceedStockups(IWmsWorkContext unity, wave wave, replenishment_template wavetemp, List<ShippingStockupDetailQueryDTO> shippingstocklist, shipping_order shippingOrder, shipping_order_detail shippingOrderDetail)
        {
            List<shipping_stockup_detail> results = new List<shipping_stockup_detail>();
            var invs = shippingstocklist.ToDictionary(n => WmsAutoMapper.Mapper.Map<ShippingStockupDetailQueryDTO, vinventory>(n), n => n);
            var swservice = unity.Resolve<ShippingWaveService>();
            // Reset on every call, so the field holds previews from this call only.
            exceedStockupPres = new List<ReplenishmentPreViewRequestDTO>();
            if (wave != null)
            {
                swservice.SetProcessDate( wave);
            }
            else
            {
                // With no wave, a placeholder carries the order's owner and "N/A" ids. A template
                // is then set that turns on replenishment and exceed stockup, taking the
                // replenishment template id from wavetemp when one is given.
                swservice.SetProcessDate(new wave()
                {
                   OWNER_ID= shippingOrder.OWNER_ID,
                   WAVE_ID="N/A",
                    WAVE_TEMPLATE_ID = "N/A"
                });
                swservice.Template = new wave_template()
                {
                    WAVE_TEMPLATE_ID = "N/A",
                    REPLENISHMENT_TEMPLATE_ID = wavetemp?.REPLENISHMENT_TEMPLATE_ID,
                    IS_REPLENISHMENT = "Y",
                    IS_EXCEED_STOCKUP = "Y"
                };
            }
 
            // Stock rules are prepared once here and shared by every strategy in the loop below.
            swservice.InitStockupRule();
            swservice.CheckHasStockRule();
            swservice.AllOrderIds = new List<string>() { shippingOrder.SHIPPING_ORDER_ID };
            Dictionary<string, decimal> LineIdMap = null;
            //对装货单逐行进行超量配货
            foreach (var stock in shippingstocklist)
            {
                //手工超量
                var serv = unity.Resolve<ShippingWaveManualSkuStockupStrategy>();
                serv.SetShippingWaveService(swservice);
                var keys = WmsAutoMapper.Mapper.Map<ShippingStockupDetailQueryDTO, vinventory>(stock);
                keys.AVAILABLE_QTY = 0;
                var avlist = GetInvs(unity.Resolve<CrudRepositoryBase>(), keys);
                // LineIdMap is null for the first row and then carries the previous strategy's map
                // forward, so each allocation builds on the ones before it.
                serv.SetProcessData(shippingOrder, shippingOrderDetail, avlist, stock.STOCKUP_QTY.GetValueOrDefault(), LineIdMap);
                serv.Stockup();
                //保存分配的关系
                LineIdMap = serv.LineIdMap;
                if (serv.FailResults != null && serv.FailResults.Count > 0)
                {
                    // The first failing row aborts the call and discards results from earlier
                    // rows. Previews already added to exceedStockupPres stay in the field.
                    throw new BusinessException(C.R("SKU_ID") + "[" + shippingOrderDetail.SKU_ID + "]:" +serv.FailResults.First().ERROR_MSG);
                }
                results.AddRange(serv.NewStockups);
                exceedStockupPres.AddRange(serv.ExceedStockupDetails);
            }
            return results;
        }

        private List<vinventory> GetInvs(CrudRepositoryBase repo, vinventory inv)
        {
            // Turns the sample vinventory into a filter expression, and the repository returns the
            // matching inventory rows.
            var de = new SCM.WMS7.Service.Common.DefaultLambdaExpression<vinventory>();
            de.Build(inv);
            return repo.GetByQuery<vinventory>(de.GetExpression(), true, true);
        }
    }
}
