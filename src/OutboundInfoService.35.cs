/*
 * Withdraws chosen lines from an outbound shipping order that came from OMS, and checks edited
 * detail quantities. OrderWithdraw deletes the selected lines and their lot and UDF rows in one
 * commit. It then reloads the order through a fresh container, recomputes the header totals,
 * status and device remark, and removes stock-up rows for those lines in a second commit. Event
 * logging and wave status refresh run afterwards as background tasks, so their failures never
 * change the result the caller gets.
 */
using SCM.WMS7.DTO;
using SCM.Contract.Common.Oracle;
using SCM.RoleManage.DTO;
using SCM.WMS7.Contract.IService.Common;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Import.Outbound;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.Outbound;
using SCM.WMS7.DTO.temp;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.IService.Common;
using SCM.WMS7.Service.LbsWarehouseHandle;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Outbound.Util;
using SCM.WMS7.Service.SignalrProxy;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using SCM.WMS7.Service.WorkTask.Inbound;
using System.Data.Common;
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWork.IdentityModels.WebUI;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Other.TemplateExport;
using System.Collections.Concurrent;
using SCM.WMS7.Service.OutBoundHandle;

namespace SCM.WMS7.Service
{
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// Rejects the request unless the order exists, came from OMS, names at least one line,
        /// leaves at least one line in place, and every named line is still New. Lines are deleted
        /// and committed first. Header totals are then rebuilt from the lines that remain.
        /// </summary>
        public SyncResult OrderWithdraw(string id, string lineids, WHConfigQueryDTO wh = null)
        {
            //撤回指定订单
            var task = UnityTool.GetUnityContainer(ref wh);
            var shippingOrderRep = task.Resolve<CrudRepository<shipping_order>>();
            var shippingOrderDetailRep = task.Resolve<CrudRepository<shipping_order_detail>>();
            var unitOfWork = task.Resolve<UnitOfWork<scmwmsContext>>();
            var shippingOrder = shippingOrderRep.GetByID(id);
            if (shippingOrder == null)
            {
                return new SyncResult()
                {
                    IS_OK = "N",
                    ERROR_MSG = C.R("VAS_000265")
                };
            }

            if (shippingOrder.ORDER_FROM_SC != "FromOms")
            {
                return new SyncResult()
                {
                    IS_OK = "N",
                    ERROR_MSG = C.R("OutboundInfoService_000105")
                };
            }

            if (string.IsNullOrEmpty(lineids))
            {
                return new SyncResult()
                {
                    IS_OK = "N",
                    ERROR_MSG = C.R("OutboundInfoService_000106")
                };
            }

            // All lines are loaded before filtering so that num holds the order's full line count.
            // The check below compares against it.
            var orderdetaillist = shippingOrderDetailRep
                .GetQueryableByQuery(q => q.SHIPPING_ORDER_ID == id, false).ToList();
            var num = orderdetaillist.Count;
            if (!string.IsNullOrEmpty(lineids))
            {
                // Line ids arrive as a comma-separated list such as "1,3". decimal.Parse throws on
                // any entry that is not numeric, so malformed input ends in an exception rather
                // than a SyncResult.
                var lineidlist = lineids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => decimal.Parse(s)).ToList();
                orderdetaillist = orderdetaillist.Where(w => lineidlist.Contains(w.LINE_ID)).ToList();
            }

            // Withdrawing every line is refused. For example, an order with 3 lines and lineids
            // "1,2,3" selects 3, which equals num and is rejected, while "2" selects 1 and goes
            // on. An order with no lines also stops here, because 0 equals 0.
            if (num == orderdetaillist.Count)
            {
                return new SyncResult()
                {
                    IS_OK = "N",
                    ERROR_MSG = C.R("OutboundInfoService_000107")
                };
            }

            var sData = orderdetaillist.ToList();
            // If no requested id matches a line, sData is empty and control falls through to the
            // final "N" result.
            if (sData != null && sData.Count > 0)
            {
                var oThan = sData.FirstOrDefault(f => f.ORDER_STATUS_SC != OrderStatus.New);
                if (oThan != null)
                {
                    return new SyncResult()
                    {
                        IS_OK = "N",
                        ERROR_MSG = C.R("OutboundInfoService_000108")
                    };
                }

                //删除订单明细
                foreach (var item in sData)
                {
                    // Each line's UDF and lot rows are deleted before the detail row itself. All
                    // three deletes are keyed by order id and line id.
                    CommonMethod.ExecuteDeleteSqlCommand(unitOfWork, "SHIPPING_DETAIL_UDF",
                        new List<string> { "SHIPPING_ORDER_ID", "LINE_ID" },
                        new List<string> { item.SHIPPING_ORDER_ID, item.LINE_ID.ToString() });
                    CommonMethod.ExecuteDeleteSqlCommand(unitOfWork, "SHIPPING_DETAIL_LOT",
                        new List<string> { "SHIPPING_ORDER_ID", "LINE_ID" },
                        new List<string> { item.SHIPPING_ORDER_ID, item.LINE_ID.ToString() });
                    CommonMethod.ExecuteDeleteSqlCommand(unitOfWork, "SHIPPING_ORDER_DETAIL",
                        new List<string> { "SHIPPING_ORDER_ID", "LINE_ID" },
                        new List<string> { item.SHIPPING_ORDER_ID, item.LINE_ID.ToString() });
                }

                // This first commit makes the deletions visible before the header is recomputed
                // from what remains.
                unitOfWork.Commit();

                // A new container and unit of work are resolved so that the reload and the header
                // update run in a separate context from the deletions. Automatic change detection
                // is turned off there, and changes are pushed through explicit Update calls.
                task = UnityTool.GetUnityContainer(ref wh);
                shippingOrderRep = task.Resolve<CrudRepository<shipping_order>>();
                shippingOrderDetailRep = task.Resolve<CrudRepository<shipping_order_detail>>();
                unitOfWork = task.Resolve<UnitOfWork<scmwmsContext>>();
                var outOrderService = task.Resolve<OutboundCommonMethod>();
                var baseRepository = task.Resolve<CrudRepositoryBase>();
                unitOfWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;

                var shippingorderModel = shippingOrderRep.GetByID(id);
                var orderdetailModels =
                    shippingOrderDetailRep.GetByQuery(q => q.SHIPPING_ORDER_ID == id, true, false);
                if (shippingorderModel != null)
                {
                    shippingorderModel.TOTAL_ORDER_QTY = orderdetailModels.Sum(s => s.ORDER_QTY);
                    shippingorderModel.TOTAL_GROSS_WGT = orderdetailModels.Sum(s => s.TOTAL_GROSS_WGT);
                    shippingorderModel.TOTAL_AMOUNT = orderdetailModels.Sum(s => s.TOTAL_AMOUNT);
                    // Case and SKU counts use distinct values. For example, lines with CASE_ID C1,
                    // C1 and C2 give TOTAL_CASE_QTY 2. A null CASE_ID counts as one distinct
                    // value.
                    shippingorderModel.TOTAL_CASE_QTY = orderdetailModels.Select(s => s.CASE_ID).Distinct().Count();
                    shippingorderModel.TOTAL_NET_WGT = orderdetailModels.Sum(s => s.TOTAL_NET_WGT);
                    shippingorderModel.TOTAL_VOLUME = orderdetailModels.Sum(s => s.TOTAL_VOLUME);
                    shippingorderModel.SKU_COUNT = orderdetailModels.Select(s => s.SKU_ID).Distinct().Count();
                    // The status is recalculated from the remaining lines before the process step
                    // is updated. Only then is the header saved.
                    shippingorderModel.ORDER_STATUS_SC =
                        outOrderService.GetShippingOrderStatus(id, task, null);
                    outOrderService.UpdateShippingOrderProcess(shippingorderModel, task,
                        baseRepository);
                    shippingOrderRep.Update(shippingorderModel);

                    var skuids = orderdetailModels.Select(n => n.SKU_ID).Distinct();
                    // Collects the non-empty SKU_UDF1 values of the owner's SKUs still on the
                    // order and joins them with "+". For example, "A", "B", "A" becomes "A+B".
                    // With no values, the remark is set to an empty string.
                    var skudevicecode = baseRepository
                        .GetByQuery<sku_udf>(n => n.OWNER_ID == shippingorderModel.SKU_OWNER_ID && skuids.Contains(n.SKU_ID), true, false)
                        .Where(n => !String.IsNullOrEmpty(n.SKU_UDF1)).Select(n => n.SKU_UDF1).Distinct().ToList();
                    string devicecode = String.Empty;
                    if (skudevicecode != null && skudevicecode.Count > 0)
                    {
                        devicecode = string.Join("+", skudevicecode);
                    }
                    var shippingudflocal = baseRepository.GetByID<shipping_udf>(shippingorderModel.SHIPPING_ORDER_ID);
                    if (shippingudflocal != null)
                    {
                        shippingudflocal.SO_REMARK = devicecode;
                        baseRepository.Update<shipping_udf>(shippingudflocal);
                    }

                    // The ids are parsed again here because the earlier parsed list only lives
                    // inside its own block. The stock-up rows for exactly the withdrawn lines are
                    // then deleted.
                    var orderDetailLineIds = lineids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(s => decimal.Parse(s)).ToList();
                    //出库订单在撤回时删除出库备货信息表
                    baseRepository.BatchDelete<shipping_stockup_detail>(x =>
                        x.SHIPPING_ORDER_ID == id &&
                        orderDetailLineIds.Contains((decimal)x.ORDER_LINE_ID));

                    outOrderService.ShippingOrderOperationNew(id,
                        string.Empty,
                        "OutboundInfoService_000032",
                        string.Empty,
                        "OutboundInfoService_000109",
                        task, unitOfWork);
                }

                unitOfWork.Commit();
                // User and session are captured on the calling thread and handed to the background
                // task. The event log is then written under the caller's identity.
                DTO_LOGIN_USER_INFO user = UserContext.GetLoginUser();
                var userssid = UserContext.GetUserSessionID();
                // Maps sData, the lines that were withdrawn, not the lines that remain.
                var mesData = WmsAutoMapper.Mapper.Map<List<shipping_order_detail>, List<ShippingOrderDetailQueryDTO>>(sData);
                ScopedTask.Run(taskUnity =>
                {
                    try
                    {
                        CommonMethod.SetLogicalLoginUser(user, userssid);
                        MessageTool.SaveEventLog("OMS", "OMS出库订单撤回", mesData.JsonSerializer(), user, userssid, null, null, shippingorderModel.WH_ID);
                    }
                    catch (Exception ex)
                    {
                        // A logging failure is only written to the info log. The withdrawal has
                        // already been committed by this point.
                        LogEx.LogInfo(C.R("订单" + id + "OMS出库订单撤回写消异常," + ex.JsonSerializer()));
                    }
                });

                //对波次订单出库计划单状态重新进行更新
                if (shippingorderModel.IS_WAVE == "Y")
                {
                    // The task context is captured here and restored inside the background task,
                    // which resolves its own child container for the warehouse.
                    TaskContext ctx = new TaskContext();
                    ScopedTask.Run(taskUnity =>
                    {
                        ctx.SetTaskContext();
                        using var scope = UnityTool.GetCreateChildContainer(wh);
                        try
                        {
                            var outboundOrderService = scope.Resolve<OutboundCommonMethod>();
                            // Any exception from the wave status refresh is swallowed. A failed
                            // refresh still leaves the result as "Y".
                            outboundOrderService.UpdateWaveStatus(id, null, null, scope.WorkContext as IWmsWorkContext, true);
                        }
                        catch (Exception exception)
                        {
                            //ignored
                        }
                    });
                }

                return new SyncResult()
                {
                    IS_OK = "Y",
                    ERROR_MSG = C.R("OutboundInfoService_000111")
                };
            }

            return new SyncResult()
            {
                IS_OK = "N",
                ERROR_MSG = C.R("OutboundInfoService_000112")
            };
        }

        /// <summary>
        /// Throws a BusinessException if any line has a quantity of zero or less. The message lists
        /// every offending SKU joined with "|", under the order id of the first such line. For
        /// example, SKUs A, B and C with quantities 5, 0 and -1 produce a message naming "B|C".
        /// </summary>
        private void CheckOrderOrderQty(List<ShippingOrderDetailEditDTO> shippingOrderDetailEditDTO)
        {
            var errQty = shippingOrderDetailEditDTO.FindAll(d => d.ORDER_QTY <= 0);
            if (errQty != null && errQty.Count > 0)
            {
                var errSku = errQty.Select(d => d.SKU_ID);
                throw new BusinessException(C.R("订单" + errQty.FirstOrDefault()?.SHIPPING_ORDER_ID + "中货品【" + string.Join("|", errSku) + "】数量小于等于0"));
            }
        }

    }
}
