using Autofac.Core;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.Contract.ConvertValue;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WMS7.IService.CustomsDeclaration;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Request;
using SCM.WMS7.Model.Commands;
using SCM.WMS7.Model.EntityExtend;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.SqlQuery;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Processor.GenerateShippingStockupProcess;
using SCM.WMS7.Service.CustomsDeclaration.solviria;
using SCM.WMS7.Service.CustomsDeclaration.Processor.GenerateShippingStockupProcess;
using SCM.WMS7.Service.Processor.GenerateShippingStockupProcess;
using SCM.WMS7.Service.Processor.WavePickTask.GenerateWavePickTask;
using SCM.WMS7.Service.Processor.WavePickTask.SearchWavePickTask;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SolviriaService : AppServiceBase
    {

        object GetTaskOrderInfo(PickInfo pickInfo, List<string> shippingOrderIds)
        {
            //客单查询
            var taskSearch = repo.GetQueryableByQuery<v_shipping_list>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID));

            // A null or empty customer id applies no filter, so every listed order is returned.
            if (!string.IsNullOrEmpty(pickInfo.CUSTOMER_ID))
                taskSearch = taskSearch.Where(n => n.CUSTOMER_ID == pickInfo.CUSTOMER_ID);

            var shippingStockupdept = taskSearch.Select(n => new
            {
                ShippingOrderId = n.SHIPPING_ORDER_ID,
                ExternalOrderId = n.EXTERNAL_ORDER_ID,
                CustomerId = n.CUSTOMER_ID,
                CustomerName = n.CUSTOMER_NAME,
                TotalOrderQty = n.TOTAL_ORDER_QTY,
                TotalStockupQty = n.TOTAL_STOCKUP_QTY,
                TotalAllocatedQty = n.TOTAL_ALLOCATED_QTY,
                TotalPickedQty = n.TOTAL_PICKED_QTY,
                TotalShippedQty = n.TOTAL_SHIPPED_QTY
            }).ToList();
            return shippingStockupdept;
        }

        public void TaskPick(string taskId, string customerId, string loc, string skuId, LotAttributeEditDTO lot, string lpnId, decimal pickedQty, UDFSettingDTO pickUdf)

        {
            using (var lok = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<WavePickTaskOperationDesc>("WavePickTaskPick",
            taskId, condition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes,
            skuId: skuId,
            otherInfoStr: loc))
            {
                lok.SetWhId(CommonMethod.GetWhGid(Unity));
                // The lock is keyed on task, SKU and location, so its warehouse id is set before
                // locking. The lock covers the whole pick and is released when the using block
                // ends.
                lok.Lock();
                var generateOrderProcess = this.Unity.Resolve<TaskStockupPickGenerateDataProcess>();
                generateOrderProcess.Init(taskId, skuId, loc, lot, pickedQty, lpnId);
                generateOrderProcess.SetCustomerId(customerId);
                generateOrderProcess.SetPickUdf(pickUdf);
                var shippingOrderIds = generateOrderProcess.ProcerssOrderIds;
                // With no orders to stock up, this stops before any confirmation is posted.
                if (shippingOrderIds == null || !shippingOrderIds.Any())
                {
                    throw new BusinessException("没有需要拣货的备货数据");
                }
                var preAdditionalProcess = this.Unity.Resolve<TaskStockupPickPreAndAddtionalProcess>();
                preAdditionalProcess.Init(lpnId, pickedQty, taskId);
                //执行备货拣货
                var stockupAppService = this.Unity.Resolve<ShippingOrderStockupConfirmAppService>();
                // Every process must be wired into the app service before ManualStockupConfirm
                // runs. The same preAdditionalProcess serves as both the pre and the additional
                // step.
                preAdditionalProcess.SetTaskProcessDataFun(generateOrderProcess.GenerateTaskProcessData);
                preAdditionalProcess.SetPickCompleteOrderId(generateOrderProcess.GetPickCompleteOrderId);
                stockupAppService.SetPreProcess(preAdditionalProcess);
                stockupAppService.SetAdditionalProcess(preAdditionalProcess);
                stockupAppService.SetGenerateShippingStockupByOrder(generateOrderProcess);
                stockupAppService.SetShippingStockupDetailExtra(generateOrderProcess);
                stockupAppService.SetWavePickTask(true);
                stockupAppService.ManualStockupConfirm(shippingOrderIds, skuId, loc);
            }
        }

#if CANNOT_COMPILE // never called and in no interface; it runs WaveTaskPickProcess.Picked, left out
        public void TaskPickNew(string taskId, string customerId, string loc, string skuId, LotAttributeEditDTO lot, string lpnId
            , decimal pickedQty, UDFSettingDTO pickUdf)
        {
            using (var lok = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<WavePickTaskOperationDesc>("WavePickTaskPick",
            taskId, condition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes,
            skuId: skuId,
            otherInfoStr: loc))
            {
                lok.SetWhId(CommonMethod.GetWhGid(Unity));
                lok.Lock();
                var sp = this.Unity.Resolve<WaveTaskPickProcess>();
                StockupParamDTO StockupParam = new StockupParamDTO()
                {
                    CUSTOMER_ID = customerId,
                    LOC = loc,
                    SKU_ID = skuId,
                    TO_LPN_ID = lpnId,
                    PICKED_QTY = pickedQty,
                    UDF_DATA = pickUdf,
                };
                // Lot attributes are optional. Without them the parameters hold only the fields
                // set above.
                if (lot != null)
                {
                    StockupParam.Extend(lot);
                }
                sp.Init(taskId, StockupParam);
                sp.Picked();

                // Picked fills PickDatas. If it comes back empty, this throws before any shipping
                // order is processed.
                if (sp.PickDatas == null || !sp.PickDatas.Any())
                {
                    throw new BusinessException("没有需要拣货的数据");
                }
                var shippingAppService = this.Unity.Resolve<ShippingAppService>();
                foreach (var item in sp.PickDatas.GroupBy(n => n.SHIPPING_ORDER_ID))
                {
                    // Each call gets one order's allocated quantity summed per order line, e.g.
                    // two rows for one line with 2 and 3 give {line: 5}. The full sp.PickDatas
                    // list, not just this order's group, is passed every time. ORDER_LINE_ID is
                    // read with .Value, so every pick row needs a line id.
                    shippingAppService.ManualProcessShippingOrder(item.Key, item.GroupBy(n => n.ORDER_LINE_ID).ToDictionary(k => k.Key.Value, v => v.Sum(s => s.ALLOCATED_QTY))
                        , OrderOptionStep.Pick, sp.PickDatas);
                }
            }
        }
#endif
    }
}
