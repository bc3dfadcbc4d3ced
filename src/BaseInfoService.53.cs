/*
 * Posts shipping pick lines through the pick and ship stages and runs whole shipping orders in
 * bulk. ExecutePick moves the allocated quantity into picked, stamps status, user and time,
 * updates inventory, records a pick transaction and commits the unit of work. ExecuteShiped moves
 * the whole picked quantity into shipped, inserts a shipping history row with computed totals,
 * records the transaction and updates inventory, with no commit of its own. ShippingExcute loads
 * each order's rows in a few tracked queries, caches owner and SKU data, then processes each order
 * in its own database transaction and returns one success or error result per order id.
 */
using AutoMapper;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.ConstStringModels;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Results;
using SCM.Contract.Configration.DTOs;
using SCM.Contract.Log;
using SCM.Contract.WebApi.DTOs;
using SCM.Contract.WebWork;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Proc;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Rule;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Cache;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Dapper;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 基础数据服务（费用项目、费用规则、单位转换、职位管理，货物类型、存储政策、存储条件、
    /// 存储区域、叉车类型、设备维护、设备管理、告警类型、驱动程序管理、装卸点类型、
    /// 特性管理、滞期费费用项目、tms路线）
    /// </summary>
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        #region Shipping


        
        #region Pick

        /// <summary>
        /// 执行抛转
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="shippingPickModel"></param>
        private void ExecutePick(IWmsWorkContext unity, UnitOfWork<Model.Models.scmwmsContext> _unitofWork, shipping_pick_detail shippingPickModel, shipping_order_detail detail, InvTransRecord _invTransRecord, DTO_LOGIN_USER_INFO user)
        {
            // A null allocation reads as 0, so a line with nothing allocated skips the PICKED_QTY
            // update below.
            decimal qty = shippingPickModel.ALLOCATED_QTY.GetValueOrDefault();

            // PICKED_QTY is raised by the picked qty, adding to any quantity the line already
            // holds, while allocation is cleared below.
            if (qty != 0)
            {
                // 更新pick信息
                shippingPickModel.PICKED_QTY = new decimal?(CommonMethod.GetDecPlus(new decimal?[]
							            {
                                            shippingPickModel.PICKED_QTY, 
								            qty
							            }));
            }
            // qty was read from ALLOCATED_QTY itself, so the whole allocation is passed in at
            // once; this step runs even when qty is 0.
            shippingPickModel.ALLOCATED_QTY = new decimal?(CommonMethod.GetDecReduce(new decimal?[]
                                        {
                                            shippingPickModel.ALLOCATED_QTY, 
								            qty
							            }));

            // Status, picker and pick time are set on every call, including when qty is 0.
            shippingPickModel.ORDER_STATUS_SC = OrderStatus.Picked;
            shippingPickModel.PICKED_BY = user.UserID;
            shippingPickModel.PICKED_DATE = DateTime.Now;

            // 排除掉外键关联对象，并转换0为null
            CommonMethod.ConvertNULL(shippingPickModel, true);

            // 更新库存
            SP_INVENTORY_EXECUTE par = new SP_INVENTORY_EXECUTE();
            // Volume, weights and unit price come from the order detail, not the pick line, and go
            // to the inventory call as extra parameters.
            par.P_VOLUME = detail.VOLUME;
            par.P_GROSS_WGT = detail.GROSS_WGT;
            par.P_NET_WGT = detail.NET_WGT;
            par.P_UNIT_PRICE = detail.UNIT_PRICE;
            // This runs after ConvertNULL, so the pick line it receives already has its zero
            // values turned to null, as the comment above states.
            _invTransRecord.ExecuteSpInventory(_unitofWork, shippingPickModel, "shipping_pick_detail", "Y", InvOperationType.Pick, qty, par);
            //库存交易-Pick

            
            _invTransRecord.SavePickInvTrans(unity, _unitofWork, shippingPickModel, qty);
            // Pick commits its changes here. ExecuteShiped has no such commit, so its changes stay
            // pending in the unit of work.
            _unitofWork.Commit(true);
        }

        #endregion


        #region Shipped


        

        /// <summary>
        /// 执行Shipped
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="shippingPickModel"></param>
        private void ExecuteShiped(IWmsWorkContext unity, UnitOfWork<Model.Models.scmwmsContext> _unitofWork, shipping_pick_detail shippingPickModel, shipping_order_detail detail, lot_attribute lotattrubutemodel, InvTransRecord _invTransRecord, CrudRepositoryBase repo, DTO_LOGIN_USER_INFO user)
        {
            #region 纠正不合法数据（重点检查是否会重复）

            // The whole current picked quantity is shipped at once. A null PICKED_QTY goes through
            // GetDecValue rather than being read directly.
            decimal qty = CommonMethod.GetDecValue(shippingPickModel.PICKED_QTY);

            #endregion

            // 更新pick信息
            shippingPickModel.SHIPPED_QTY = new decimal?(CommonMethod.GetDecPlus(new decimal?[]
						    {
                                shippingPickModel.SHIPPED_QTY, 
							    qty
						    }));

            // Example: picked 7 and shipped 3 before the call gives qty 7, shipped total 10, and
            // the picked value reduced by 7.
            shippingPickModel.PICKED_QTY = new decimal?(CommonMethod.GetDecReduce(new decimal?[]
                                        {
                                            shippingPickModel.PICKED_QTY, 
								            qty
							            }));

            shippingPickModel.ORDER_STATUS_SC = OrderStatus.Shipped;
            shippingPickModel.SHIPPED_BY = user.UserID;
            shippingPickModel.SHIPPED_DATE = DateTime.Now;

            // 排除掉外键关联对象，并转换0为null
            CommonMethod.ConvertNULL(shippingPickModel, true);

            // 保存发货日志
            shipping_detail_history history = CommonMethod.MapData(shippingPickModel, new shipping_detail_history());
            // When a lot record is given, its fields are mapped onto the same history object after
            // the pick-line fields. With null, the history carries only pick-line data.
            if (lotattrubutemodel != null)
            {
                history = CommonMethod.MapData(lotattrubutemodel, history);
            }
            // The "N" format gives 32 hex digits without hyphens, a fresh key for each history
            // row.
            history.SHIPPING_HISTORY_ID = Guid.NewGuid().ToString("N");
            // The history row stores this shipment's quantity, not the pick line's cumulative
            // SHIPPED_QTY.
            history.SHIPPED_QTY = qty;
            history.ORDER_STATUS_SC = OrderStatus.Shipped;

            CommonMethod.ConvertNULL(history, true);

            AutoFillModelData(history);

            // These values and the totals are set after ConvertNULL and AutoFillModelData, so
            // neither call touches them. Nullable multiplication leaves a total null when either
            // factor is null. Example: VOLUME 0.5 with qty 4 gives TOTAL_VOLUME 2.
            history.VOLUME = detail.VOLUME;
            history.GROSS_WGT = detail.GROSS_WGT;
            history.NET_WGT = detail.NET_WGT;
            history.TOTAL_VOLUME = history.VOLUME * history.SHIPPED_QTY;
            history.TOTAL_GROSS_WGT = history.GROSS_WGT * history.SHIPPED_QTY;
            history.TOTAL_NET_WGT = history.NET_WGT * history.SHIPPED_QTY;

            repo.Insert(history);


            // The history row just inserted is passed along, so the transaction record is written
            // together with its matching history entry.
            _invTransRecord.SaveShippingInvTrans(unity, _unitofWork, shippingPickModel, lotattrubutemodel, SourceTransType.ShippingAdd, history, qty);

            //更新库存
            _invTransRecord.ExecuteSpInventory(_unitofWork, shippingPickModel, "shipping_pick_detail", "N", InvOperationType.Shipping, qty);

        }

        #endregion

        #region 过账业务操作-手持专用 自动
        public List<SyncResult> ShippingExcute(List<ShippingOrderQueryDTO> orderList)
        {
            List<SyncResult> result = new List<SyncResult>();
            // This is a deferred query that the loads below and the loop enumerate again. A
            // duplicated id is loaded once but processed twice.
            var shippingOrderIds = orderList.Select(n => n.SHIPPING_ORDER_ID);

            var repo = unity.Resolve<CrudRepositoryBase>();
            var dtoprocessor = unity.Resolve<SCM.WMS7.Service.Common.Processor.OrderProcessor.ShippingProcessor>();
            var Processor = unity.Resolve<SCM.WMS7.Service.Common.Processor.ShippingProcessor>();
            var unitofWork = unity.Resolve<UnitOfWork<Model.Models.scmwmsContext>>();

            // Tracked loads let the changes made while each order is processed be saved inside
            // that order's transaction.
            var shippingOrderModels = repo.GetByQuery<shipping_order>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID), isTrack: true);
            var shippingTradePartnersModels = repo.GetByQuery<shipping_trade_partner>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID), isTrack: true);
            var shippingProcessModels = repo.GetByQuery<shipping_process>(n => shippingOrderIds.Contains(n.ORDER_ID), isTrack: true);
            var shippingProcessListModels = repo.GetByQuery<shipping_process_list>(n => shippingOrderIds.Contains(n.ORDER_ID), isTrack: true);
            var shippingOrderDetailModels = repo.GetByQuery<shipping_order_detail>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID), isTrack: true);

            var relatedData = unity.Resolve<ShippingOrderRelatedData>();// init

            #region 缓存数据
            var CacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
            // Owner data is cached only for the owner of the first detail row, covering the SKUs
            // of every loaded detail. With no details, the cache stays empty but is still handed
            // to the processor.
            if (shippingOrderDetailModels.Count > 0)
            {
                var ownerId_CacheData = shippingOrderDetailModels.First().OWNER_ID;
                var skus_CacheData = shippingOrderDetailModels.Select(n => n.SKU_ID).Distinct().ToArray();
                CacheOwnerInfo.AddOwners(new string[] { ownerId_CacheData });
                CacheOwnerInfo.AddSkus(ownerId_CacheData, skus_CacheData);
                // The existing note requires this order: rules are added after the SKUs.
                CacheOwnerInfo.AddSkuRules(ownerId_CacheData, skus_CacheData);// 添加规则需在skus添加后
            }

            dtoprocessor.SetOwnerData(CacheOwnerInfo);
            #endregion 缓存数据

            #region 循环单据，逐条事物处理

            // Each order gets its own transaction, so a failed order is rolled back and reported
            // while later orders still run.
            foreach (var shippingOrderId in shippingOrderIds)
            {
                using (var transaction = unitofWork.DataContext.Database.BeginTransaction())
                {
                    try
                    {
                        // 加载相关数据
                        relatedData.Register(shippingOrderModels.First(n => n.SHIPPING_ORDER_ID == shippingOrderId));
                        relatedData.SetData(null,
                            shippingProcessModels.First(n => n.ORDER_ID == shippingOrderId),
                            shippingProcessListModels.Where(n => n.ORDER_ID == shippingOrderId).ToList(),
                            shippingOrderDetailModels.Where(n => n.SHIPPING_ORDER_ID == shippingOrderId).ToList());

                        // The same relatedData and processors are reused across iterations, so
                        // every setting is applied again for each order before Exceute.
                        dtoprocessor.SetUpdateOrderQtyDirectly(true);

                        var shippingCon = new ShippingCondition();
                        // The order's ACTUAL_SHIP_DATE is passed as the appointed ship date. The
                        // existing note says this controls shipping at a specified time.
                        shippingCon.AppointShippingDate = shippingOrderModels.First(n => n.SHIPPING_ORDER_ID == shippingOrderId).ACTUAL_SHIP_DATE;
                        Processor.SetPara(shippingCon);// 设置是否按指定的发货时间发运

                        dtoprocessor.SetRelatedData(relatedData);
                        // IsShipedOnly is set to false on each run.
                        dtoprocessor.IsShipedOnly = false;
                        dtoprocessor.Exceute(shippingOrderId);

                        transaction.Commit();
                        result.Add(new SyncResult()
                        {
                            IS_OK = "Y",
                            DATA_ID = shippingOrderId
                        });
                    }
                    catch (BusinessException ex)
                    {
                        // Business errors keep their message code in the result. Unknown errors
                        // below carry only the message.
                        transaction.Rollback();
                        // 返回异常节点
                        result.Add(new SyncResult()
                        {
                            IS_OK = "N",
                            DATA_ID = shippingOrderId,
                            ERROR_MSG = ex.Message,
                            ERROR_MSG_CODE = ex.MesssageCode
                        });
                    }
                    catch (Exception ex)
                    {
                        transaction.Rollback();
                        // 未知异常节点
                        result.Add(new SyncResult()
                        {
                            IS_OK = "N",
                            DATA_ID = shippingOrderId,
                            ERROR_MSG = ex.Message
                        });
                    }
                }
            }
            // The result holds one entry per enumerated id, in input order, with IS_OK "Y" or "N".
            return result;
            #endregion 循环单据，逐条事物处理
        }
        #endregion

        #endregion


    }
}
