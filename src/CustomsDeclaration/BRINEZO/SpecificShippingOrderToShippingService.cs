using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Quantum.Framework;
using Quantum.Framework.Core;
using Quantum.Applications;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using SCM.Contract.Common;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.BaseDataToIRService.DTO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Dapper;
using System.Transactions;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Common.Inventory;
using SCM.WMS7.Service.Common.Define;
using SCM.WMS7.Contract.IService.Inventory__Request;
using SCM.WMS7.Service.Common.ParameterConfig;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Service.CustomsDeclaration.BRINEZO
{
    /// <summary>
    /// 特定的生产出库单
    /// </summary>
    public class SpecificShippingOrderToShippingService
    {
        //数据访问
        private CrudRepositoryBase repository;
        private scmwmsContext dataContext;
        private IWmsWorkContext unityContainer;
        private UnitOfWork<scmwmsContext> unitOfWork;
        private SCM.WMS7.Service.Common.EFEx.UnitOfWorkWrap<SCM.WMS7.Model.Models.scmwmsContext> unitOfWorkWrap;

        /// <summary>Takes the work context and its data access (nothing set them).</summary>
        public SpecificShippingOrderToShippingService(IWmsWorkContext unity, CrudRepositoryBase repository, UnitOfWork<scmwmsContext> unitOfWork, SCM.WMS7.Service.Common.EFEx.UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
        {
            this.unityContainer = unity;
            this.repository = repository;
            this.unitOfWork = unitOfWork;
            this.unitOfWorkWrap = unitOfWorkWrap;
            this.dataContext = unitOfWork.DataContext;
        }


#if CANNOT_COMPILE // never called (the class is used nowhere); WaitingMoveProcessor.ResidualMaterialMove (moving the leftover WIP stock) is written nowhere in the tree
        /// <summary>
        /// 特定的生产出库单分配处理
        /// </summary>
        /// <param name="hedgeLoc">工废库位</param>
        /// <param name="processCount">每次批量处理的生产出库单数量</param>
        /// <param name="isExecMaterialWasteMove">余料&工废移动</param>
        /// <param name="materialWasteMoveTypes">工废移动单单据类型</param>
        /// <param name="fromOrderStatus">执行余料&工废移动的出库单状态</param>
        /// <param name="orderIds">查询出库单的条件：出库单号</param>
        /// <param name="residualMaterialToLoc">余料库位</param>
        public void Execute(
          string hedgeLoc,
          int processCount,
          bool isExecMaterialWasteMove,
          List<string> materialWasteMoveTypes,
          List<int> fromOrderStatus,
          List<string> orderIds,
          string residualMaterialToLoc)
        {
            LogEx.LogInfo("自动针对特定类型的生产出库单，根据其他单据的发料数据进行分配及出库");

            // A null status list defaults to Shipped only, so leftover and scrap moves run only
            // for orders this pass has shipped.
            if (fromOrderStatus == null)
            {
                fromOrderStatus = new List<int> { OrderStatus.Shipped };
            }

            if (materialWasteMoveTypes == null)
            {
                // A null type list falls back to the active "工废移动单" setting; that lookup throws
                // when the setting is missing or inactive.
                materialWasteMoveTypes = new SpecificShippingOrderToShippingServiceComponent.GDOrderTypeSetting(unityContainer).Get("工废移动单").TypeList;
            }

            if (orderIds == null)
            {
                orderIds = new List<string>();
            }

            // The lookup throws a BusinessException when no order matches, and that happens before
            // the per-order try, so an empty pass ends the whole call rather than being logged.
            foreach (var subProcessor in GetWaitingShippingOrderProcessors(hedgeLoc, processCount, orderIds))
            {
                // Each order commits or fails on its own; one failure must not stop later orders.
                try
                {
                    subProcessor.Shipping();

                    //余料移动
                    if (isExecMaterialWasteMove && fromOrderStatus.Contains(subProcessor.Order.ORDER_STATUS_SC) && subProcessor.NowInvDatas != null && subProcessor.NowInvDatas.Any())
                    {
                        var waitingMoveProcessor = new SpecificShippingOrderToShippingServiceComponent.WaitingMoveProcessor(unityContainer, unitOfWork, unitOfWorkWrap)
                        {
                            EXTERNAL_MOVE_ID = subProcessor.Order.EXTERNAL_ORDER_ID,
                            MOVE_TYPES = materialWasteMoveTypes,
                            moveInvDatas = subProcessor.NowInvDatas
                        };
                        if (waitingMoveProcessor.CheckCanMoveDatas())
                        {
                            waitingMoveProcessor.Move();
                        }
                        else
                        {
                            LogEx.LogInfo("没有匹配：" + subProcessor.Order.EXTERNAL_ORDER_ID + "的移动单");
                            // This interpolates the list object itself, not its elements.
                            LogEx.LogInfo($"移动限制类型：{materialWasteMoveTypes}");
                        }

                        if (string.IsNullOrWhiteSpace(residualMaterialToLoc))
                        {
                            // A blank leftover location defaults to WIP2. The variable is
                            // reassigned, so the default carries over to later orders in the
                            // loop.
                            residualMaterialToLoc = "WIP2";
                        }

                        if (waitingMoveProcessor.CheckResidualMaterialMove(residualMaterialToLoc))
                        {
                            // The configured code is converted to its database form only after the
                            // check passes. Later orders still see the configured code.
                            var residualMaterialDbLoc = residualMaterialToLoc.CoventLoc2DbValue(unityContainer);
                            waitingMoveProcessor.ResidualMaterialMove(residualMaterialDbLoc, subProcessor.Order.EXTERNAL_ORDER_ID);
                        }
                        else
                        {
                            LogEx.LogInfo("没有余料需要移动");
                        }
                    }

                    // Shipping and both moves are committed together here, so a throw in any of
                    // them leaves nothing of this order written.
                    subProcessor.Commit(() =>
                    {
                        //分配完成回调
                    });
                }
                catch (Exception e)
                {
                    // The shared unit of work is reset so the pending changes of a failed order do
                    // not leak into the next order's commit.
                    unitOfWorkWrap.Reset();
                    LogEx.LogError(e);
                }

            }
        }
#endif

        private List<SpecificShippingOrderToShippingServiceComponent.WaitingShippingOrderProcessor> GetWaitingShippingOrderProcessors(
          string hedgeLoc,
          int processCount,
          List<string> orderIds)
        {
            var orderType = new SpecificShippingOrderToShippingServiceComponent.GDOrderTypeSetting(unityContainer).Get("工单用量出库单");
            LogEx.LogInfo("查询状态为[开放]且出库单类型为[" + orderType.Types + "]的[工单用量出库单]");


            // The inner join with production_line drops orders whose line has no row, and orders
            // whose line has no production location are filtered out as well.
            var dataList = this.dataContext.v_shipping_list.AsNoTracking<v_shipping_list>()
                .Join(this.dataContext.production_line.AsNoTracking<production_line>(), order => order.PRODUCT_LINE, productionLine => productionLine.PRODUCTION_LINE_ID, (order, productionLine) => new
                {
                    order = order,
                    productionLine = productionLine
                })
              .Where(h__TransparentIdentifier0 => 
                h__TransparentIdentifier0.order.ORDER_STATUS_SC == OrderStatus.New 
                && orderType.TypeList.Contains(h__TransparentIdentifier0.order.ORDER_TYPE_SC)
                && !string.IsNullOrWhiteSpace(h__TransparentIdentifier0.order.EXTERNAL_ORDER_ID) 
                && !string.IsNullOrWhiteSpace(h__TransparentIdentifier0.order.PRODUCT_LINE) 
                && !string.IsNullOrWhiteSpace(h__TransparentIdentifier0.productionLine.PRODUCTION_LOC) 
                && (!orderIds.Any<string>() || orderIds.Contains(h__TransparentIdentifier0.order.SHIPPING_ORDER_ID)))
              .Select(order => new
              {
                  SHIPPING_ORDER_ID = order.order.SHIPPING_ORDER_ID,
                  EXTERNAL_ORDER_ID = order.order.EXTERNAL_ORDER_ID,
                  PRODUCT_LINE = order.order.PRODUCT_LINE,
                  PRODUCTION_LOC = order.productionLine.PRODUCTION_LOC
              })
              .Take(processCount)
              .ToList();

            if (!dataList.Any())
            {
                throw new BusinessException("没有查询到出库单");
            }

            LogExExt.LogList(dataList);
            
            return (from x in dataList
                      select new SpecificShippingOrderToShippingServiceComponent.WaitingShippingOrderProcessor(unityContainer, unitOfWork, unitOfWorkWrap)
                      {
                          SHIPPING_ORDER_ID = x.SHIPPING_ORDER_ID,
                          EXTERNAL_ORDER_ID = x.EXTERNAL_ORDER_ID,
                          PRODUCT_LINE = x.PRODUCT_LINE,
                          PRODUCT_LINE_LOC = x.PRODUCTION_LOC,
                          HEDGE_LOC = hedgeLoc//工废库位
                      }).ToList();
        }


    }
}
