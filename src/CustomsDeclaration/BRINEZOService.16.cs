using FunctionStatusProxyService;
using static FunctionStatusProxyService.QuantumLockManagerProxy;
using SCM.WMS7.Service;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EnumLocal;
using Quantum.FrameWorkCore.Log;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.CommonDTO;
using SCM.WMS7.DTO.CustomsDeclaration;
using SCM.WMS7.DTO.CustomsDeclaration.BRINEZO;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApiBarcodeAnalysis;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Model;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using Dapper;
using SCM.Contract.RoleManage.IService;
using SCM.WMS7.Model.Repository;
using WmsAutoMapper = SCM.WMS7.DTO.AutoMapper;
using MySqlConnector;
using System.Threading;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum.Wdto;
using SCM.WMS7.DTO;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 接口部分逻辑
    /// </summary>
    public partial class BRINEZOService : AppServiceBase
    {
        #region 订单信息变更更新
        /// <summary>
        /// 更新订单明细
        /// </summary>
        /// <param name="relatedData"></param>
        /// <param name="datas"></param>
        private void UpdateDetail(CacheShippingOrderRelatedData relatedData, List<ShippingOrderDetailEditDTO> datas)
        {
            // The deleted line's quantity is multiplied by -1 so it comes off the order total; a
            // line of 5 runs TOTAL_ORDER_QTY + -5.
            int coefficient = -1;//系数，用于toal_order_qty扣减
            var skuIds = datas.Select(s => s.SKU_ID).Distinct().ToList();
            //查询对应的订单明细
            string orderId = relatedData.OrderId;
            string sqlOrderId = SqlText(relatedData.OrderId);
            var list = repo.GetByQueryAsync<v_shipping_detail_list>(q => q.SHIPPING_ORDER_ID == orderId && skuIds.Contains(q.SKU_ID)).Result;
            foreach (ShippingOrderDetailEditDTO item in datas)
            {
                // A line matches on SKU together with SOD_UDF3 and SOD_UDF4, so one incoming item
                // can update or delete several stored lines. An item with no matching line is
                // skipped, and nothing is inserted for it.
                var oldDis = list?.Where(f => f.SKU_ID == item.SKU_ID && f.SOD_UDF3 == item.SOD_UDF3 && f.SOD_UDF4 == item.SOD_UDF4)?.ToList();
                if (oldDis != null && oldDis.Any())
                {
                    foreach (var f in oldDis)
                    {
                        // A zero ORDER_QTY means delete the line. Its UDF and LOT rows are removed
                        // before the detail row itself, and then the total is reduced.
                        if (item.ORDER_QTY == 0)
                        {
                            UnitOfWorkWrap.ExecuteBeforeSqlRaw($"DELETE FROM SHIPPING_DETAIL_UDF WHERE SHIPPING_ORDER_ID = '{sqlOrderId}' AND LINE_ID = {f.LINE_ID}; ");
                            UnitOfWorkWrap.ExecuteBeforeSqlRaw($"DELETE FROM SHIPPING_DETAIL_LOT WHERE SHIPPING_ORDER_ID = '{sqlOrderId}' AND LINE_ID = {f.LINE_ID}; ");
                            UnitOfWorkWrap.ExecuteBeforeSqlRaw($"DELETE FROM SHIPPING_ORDER_DETAIL WHERE SHIPPING_ORDER_ID = '{sqlOrderId}' AND LINE_ID = {f.LINE_ID}; ");
                            // The totals change by each deleted line's own quantities, once per
                            // matched line.
                            UnitOfWorkWrap.ExecuteSqlRaw($"UPDATE SHIPPING_ORDER SET TOTAL_ORIGINAL_QTY = TOTAL_ORIGINAL_QTY + {coefficient * (f.ORIGINAL_QTY ?? 0)},TOTAL_ORDER_QTY=TOTAL_ORDER_QTY + {coefficient * f.ORDER_QTY} WHERE SHIPPING_ORDER_ID = '{sqlOrderId}'; ");
                            LogEx.LogInfo($"订单：{relatedData.OrderId},行号：{f.LINE_ID}，删除订单明细");
                        }
                        else
                        {
                            // 更新订单明细
                            List<string> fields = item.GetValueIsNotNullFields<ShippingOrderDetailEditDTO, shipping_order_detail>("SHIPPING_ORDER_ID", "LINE_ID");
                            // The quantity fields are added explicitly whenever they differ from
                            // the stored line, on top of the not-null field list.
                            if (f.ORDER_QTY != item.ORDER_QTY)
                            {
                                fields.Add("ORDER_QTY");
                            }
                            if (f.ORIGINAL_QTY != item.ORIGINAL_QTY)
                            {
                                fields.Add("ORIGINAL_QTY");
                            }
                            //更新订单明细
                            if (fields.Any())
                            {
                                shipping_order_detail upSod = new shipping_order_detail();
                                // Only the listed fields are copied, so the batch update touches
                                // just those columns on the matched line.
                                WmsAutoMapper.Extend(upSod, item, null, false, null, fields.ToArray());
                                UnitOfWorkWrap.BatchUpdate<shipping_order_detail>(new QueryModel()
                                {
                                    Items = new List<ConditionItem>()
                                {
                                    new ConditionItem()
                                    {
                                        Field="SHIPPING_ORDER_ID",
                                        Method=QueryMethod.EqualTo,
                                        Value=relatedData.OrderId
                                    },
                                    new ConditionItem()
                                    {
                                        Field="LINE_ID",
                                        Method=QueryMethod.EqualTo,
                                        Value=f.LINE_ID
                                    }
                                 }
                                }, upSod);
                            }
                            //更新订单明细lot
                            List<string> lotFields = item.GetValueIsNotNullFields<ShippingOrderDetailEditDTO, shipping_detail_lot>("SHIPPING_ORDER_ID", "LINE_ID");
                            if (lotFields.Any())
                            {
                                shipping_detail_lot upSdl = new shipping_detail_lot();
                                WmsAutoMapper.Extend(upSdl, item, null, false, null, lotFields.ToArray());
                                UnitOfWorkWrap.BatchUpdate<shipping_detail_lot>(new QueryModel()
                                {
                                    Items = new List<ConditionItem>()
                                {
                                    new ConditionItem()
                                    {
                                        Field="SHIPPING_ORDER_ID",
                                        Method=QueryMethod.EqualTo,
                                        Value=relatedData.OrderId
                                    },
                                    new ConditionItem()
                                    {
                                        Field="LINE_ID",
                                        Method=QueryMethod.EqualTo,
                                        Value=f.LINE_ID
                                    }
                                 }
                                }, upSdl);
                            }
                            //更新订单明细udf
                            List<string> udfFields = item.GetValueIsNotNullFields<ShippingOrderDetailEditDTO, shipping_detail_udf>("SHIPPING_ORDER_ID", "LINE_ID");
                            if (udfFields.Any())
                            {
                                shipping_detail_udf udfSdl = new shipping_detail_udf();
                                WmsAutoMapper.Extend(udfSdl, item, null, false, null, udfFields.ToArray());
                                UnitOfWorkWrap.BatchUpdate<shipping_detail_udf>(new QueryModel()
                                {
                                    Items = new List<ConditionItem>()
                                {
                                    new ConditionItem()
                                    {
                                        Field="SHIPPING_ORDER_ID",
                                        Method=QueryMethod.EqualTo,
                                        Value=relatedData.OrderId
                                    },
                                    new ConditionItem()
                                    {
                                        Field="LINE_ID",
                                        Method=QueryMethod.EqualTo,
                                        Value=f.LINE_ID
                                    }
                                 }
                                }, udfSdl);
                            }
                            // When either quantity changed, both totals are moved by new minus
                            // old. For example, new 8 and old 5 add +3, while an unchanged
                            // quantity adds 0.
                            if (f.ORDER_QTY != item.ORDER_QTY || f.ORIGINAL_QTY != item.ORIGINAL_QTY)
                            {
                                var reduceOrderQty = CommonMethod.GetDecReduce(item.ORDER_QTY, f.ORDER_QTY);
                                var reduceOriginalQty = CommonMethod.GetDecReduce(item.ORIGINAL_QTY, f.ORIGINAL_QTY);
                                //更新订单总量
                                UnitOfWorkWrap.ExecuteSqlRaw($"UPDATE SHIPPING_ORDER SET TOTAL_ORIGINAL_QTY = TOTAL_ORIGINAL_QTY + {reduceOriginalQty},TOTAL_ORDER_QTY=TOTAL_ORDER_QTY + {reduceOrderQty} WHERE SHIPPING_ORDER_ID = '{sqlOrderId}'; ");
                            }
                        }
                        // This is logged for both deleted and updated lines; for a delete the new
                        // quantity shows as 0.
                        LogEx.LogInfo($"订单：{relatedData.OrderId},行号：{f.LINE_ID}，更新订单量：{f.ORDER_QTY}，{item.ORDER_QTY}");
                    }
                }
            }
        }

        /// <summary>
        /// 转义SQL字符串值
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string SqlText(string value)
        {
            // Backslashes are doubled and single quotes doubled for use inside a quoted MySQL
            // literal. A null input returns null.
            return value?.Replace("\\", "\\\\").Replace("'", "''");
        }
        #endregion



        /// <summary>
        /// 提示消息请求
        /// </summary>
        /// <returns></returns>
        public List<CallMessageQueryDTO> GetMessageQuery()
        {
            var dtos = new List<CallMessageQueryDTO>();
            DateTime dt = DateTime.Now;
            // A user may have several setting rows; each one becomes its own query and the results
            // are unioned.
            var setting = repo.GetByQuery<tt_brinezo_message_parameter_setting>(x => x.USER_ID == _user.UserID);
            foreach (var item in setting)
            {
                // Settings with a period of zero or less are ignored entirely.
                if (item.DISPLAY_MESSAGE_TIME_PERIOD > 0)
                {
                    //通过时间段获取消息   
                    DateTime DisplayTime = dt.AddMinutes(-Convert.ToDouble(item.DISPLAY_MESSAGE_TIME_PERIOD));
                    // Within one setting, the time window and every non-empty filter are combined
                    // with AND. Empty filters add no condition.
                    var lambda = new DefaultLambdaExpression<tt_brinezo_call_message>(x => x.CREATED_DATE >= DisplayTime);
                    if (!string.IsNullOrEmpty(item.CALL_TYPE))
                    {
                        lambda.Append("CALL_TYPE", item.CALL_TYPE);
                    }
                    if (!string.IsNullOrEmpty(item.PRODUCTION_LINE_CODE))
                    {
                        lambda.Append("PRODUCTION_LINE_CODE", item.PRODUCTION_LINE_CODE);
                    }
                    if (!string.IsNullOrEmpty(item.FILTER_CRITERIA1))
                    {
                        lambda.Append("FILTER_CRITERIA1", item.FILTER_CRITERIA1);
                    }
                    if (!string.IsNullOrEmpty(item.FILTER_CRITERIA2))
                    {
                        lambda.Append("FILTER_CRITERIA2", item.FILTER_CRITERIA2);
                    }
                    if (!string.IsNullOrEmpty(item.FILTER_CRITERIA3))
                    {
                        lambda.Append("FILTER_CRITERIA3", item.FILTER_CRITERIA3);
                    }
                    var callMesg = repo.GetQueryableByQuery(lambda.GetExpression(), false).AsNoTracking().ToList();
                    var dto = WmsAutoMapper.Mapper.Map<List<tt_brinezo_call_message>, List<CallMessageQueryDTO>>(callMesg);
                    dtos.AddRange(dto);
                }
            }
            // Overlapping settings can return the same message more than once. Grouping by GUID
            // after sorting newest-first keeps one copy of each. Results are also cut to the last
            // 5 hours whatever period a setting asks for.
            return dtos.Where(x => x.CREATED_DATE >= dt.AddHours(-5)).OrderByDescending(x => x.CREATED_DATE).GroupBy(x => x.GUID).Select(x => x.FirstOrDefault()).ToList();
        }

        /// <summary>
        /// 用户消息设置 
        /// </summary>
        /// <param name="mpsEditDTO"></param>
        public void SaveMessageSetting(MessageParameterSettingEditDTO mpsEditDTO)
        {
            var model = WmsAutoMapper.Mapper.Map<MessageParameterSettingEditDTO, tt_brinezo_message_parameter_setting>(mpsEditDTO);
            // A fresh GUID is generated on every save, so each save inserts a new setting row and
            // never replaces an earlier one.
            model.GUID = Guid.NewGuid().ToString("N");
            model.USER_ID = _user.UserID;
            model.ConvertNULL(true);
            model.AutoFillModelData(unity, true, false);
            repo.Insert(model);
            unitOfWork.Commit(true);
        }



#if CANNOT_COMPILE // never called; ReplenishmentMoveConfirm is written nowhere in the tree
        /// <summary>
        /// 补货单确认 存在拆分也可能完成
        /// </summary>
        /// <param name="RepConfirmDTO"></param>
        /// <returns></returns>
        public ReplenishmentQueryDTO ReplenishmentConfirm(ReplenishmentConfirmDTO RepConfirmDTO)
        {
            using QuantumLockManagerProxy proxy = GetQuantumLockManager("ConfirmReplenishment", RepConfirmDTO.REPLENISHMENT_ID, null, LockCondition.NoWait);
            // The lock key is the replenishment ID under the warehouse, with NoWait, so a
            // concurrent confirm of the same task fails instead of queuing.
            proxy.SetWhId(CommonMethod.GetWhGid(Unity));
            proxy.Lock();
            replenishment Replenishment;
            Replenishment = repo.GetByID<replenishment>(RepConfirmDTO.REPLENISHMENT_ID);
            Replenishment.CheckExists(Tips.REPLEN00009);
            // Commits are held back so the stock move and the task update are saved together by
            // this.Commit.
            UnitOfWorkWrap.ProhibitCommit();

            // The move must be confirmed first because its ID is stored on the task below.
            var moveid = ReplenishmentMoveConfirm(RepConfirmDTO, true);

            replenishment update = new replenishment()
            {
                REP_CONFIRM_QTY = CommonMethod.GetDecPlus(Replenishment.REP_CONFIRM_QTY, RepConfirmDTO.REP_QTY),
                TO_LOC = RepConfirmDTO.TO_LOC,
                MOVE_ID = moveid
            };
            var qty = Replenishment.REP_TASK_QTY;
            // The task completes once the cumulative confirmed quantity reaches the task quantity.
            // For example, with a task of 10, a confirmed 6 plus a new 4 gives 10 and completes
            // it.
            if (qty <= update.REP_CONFIRM_QTY)
            {
                update.REPLENISHMENT_STATUS_SC = ReplenishmentStatus.Conmplete.ToString();
            }

            UpdateReplenishment(update, Replenishment);
            this.Commit(() =>
            {
                // The entity is reloaded after commit so the returned DTO reflects the batch
                // update rather than stale tracked values.
                repo.Reload(Replenishment);
            });
            return WmsAutoMapper.Mapper.Map<replenishment, ReplenishmentQueryDTO>(Replenishment);
        }
#endif

#if CANNOT_COMPILE // never called; ReplenishmentMoveConfirm is written nowhere in the tree
        /// <summary>
        /// 补货单退货以及弃货
        /// </summary>
        /// <param name="RepConfirmDTO"></param>
        public void ReplenishmentReturnConfirm(ReplenishmentConfirmDTO RepConfirmDTO)
        {
            using QuantumLockManagerProxy proxy = GetQuantumLockManager("ConfirmReplenishment", RepConfirmDTO.REPLENISHMENT_ID, null, LockCondition.NoWait);
            proxy.SetWhId(Common.CommonMethod.GetWhGid(Unity));
            proxy.Lock();
            var Replenishment = repo.GetByID<replenishment>(RepConfirmDTO.REPLENISHMENT_ID);
            Replenishment.CheckExists(Tips.REPLEN00009);
            // If REP_QTY equals the confirmed quantity, nothing is left to return or abandon.
            if (CommonMethod.GetDecReduce(Replenishment.REP_QTY, Replenishment.REP_CONFIRM_QTY) == 0)
            {
                throw new Exception("补货任务" + RepConfirmDTO.REPLENISHMENT_ID + "已完成补货,请检查");
            }
            // Commits are held so closing the old task, inserting the split task and moving stock
            // save as one unit.
            UnitOfWorkWrap.ProhibitCommit();
            //将当前任务拆分出一条补货任务成功数量的
            replenishment updateOld = new replenishment()
            {
                //原补货数量改成确认补货数量
                REP_QTY = Replenishment.REP_CONFIRM_QTY,
                //并结束
                REPLENISHMENT_STATUS_SC = ReplenishmentStatus.Conmplete.ToString()
            };
            UpdateReplenishment(updateOld, Replenishment);
            //生成一条新的任务
            var model = OrganizationSplitReplenishment(Replenishment, RepConfirmDTO.REP_QTY);
            // The DTO's ID is switched to the new task, so the stock move below is recorded
            // against it rather than the original.
            RepConfirmDTO.REPLENISHMENT_ID = model.REPLENISHMENT_ID;
            //库存调整
            
            var moveid = ReplenishmentMoveConfirm(RepConfirmDTO, false);
            // TO_LOC and MOVE_ID are set after the move so the inserted row carries the move's ID.
            model.TO_LOC = RepConfirmDTO.TO_LOC;
            model.MOVE_ID = moveid;
            UnitOfWorkWrap.Insert(model);
            this.Commit();
        }
#endif

        /// <summary>
        /// 拆分生成补货任务
        /// </summary>
        /// <param name="oldReplenishment"></param>
        /// <param name="RepQty"></param>
        private replenishment OrganizationSplitReplenishment(replenishment oldReplenishment, decimal RepQty)
        {
            // The new task starts as a copy of the old one, and the fields below are then
            // overridden.
            var model = CommonMethod.MapData(oldReplenishment, new replenishment(), null, "", false);
            // The ID is the old ID with "C1" appended, so splitting the same task ID again yields
            // the same new ID.
            model.REPLENISHMENT_ID += "C1";
            model.ORIGINAL_REPLENISHMENT_ID = oldReplenishment.REPLENISHMENT_ID;
            model.REP_QTY = RepQty;
            // The split task is created already complete, with confirmed quantity equal to its
            // quantity.
            model.REP_CONFIRM_QTY = RepQty;
            model.REPLENISHMENT_STATUS_SC = ReplenishmentStatus.Conmplete.ToString();
            model.EXECUTE_BY = Utility.GetLoginUser().UserID;
            model.EXECUTE_DATE = DateTime.Now;
            model.REPLENISHMENT_MODE = "STD";
            model.IS_PRINT = "N";
            // Move, order, wave and line links are cleared so the split task is not tied to the
            // original's order context; MOVE_ID is filled in later by the caller.
            model.MOVE_ID = "";
            model.SHIPPING_ORDER_ID = "";
            model.WAVE_ID = "";
            model.ORDER_LINE_ID = 0;
            model.AutoFillModelData(Unity, true, false);
            return model;
        }

        /// <summary>
        /// 更新补货
        /// </summary>
        /// <param name="updateData"></param>
        /// <param name="Replenishment"></param>
        private void UpdateReplenishment(replenishment updateData, replenishment Replenishment)
        {
            // Only non-empty fields of updateData are expected to be written, which is why callers
            // build a fresh object holding just the changed values.
            UnitOfWorkWrap.BatchUpdate(
                new QueryModel()
                {
                    Items = new List<ConditionItem>()
                            {
                                new ConditionItem()
                                {
                                    Field="REPLENISHMENT_ID",
                                    Method=QueryMethod.EqualTo,
                                    Value=Replenishment.REPLENISHMENT_ID
                                }
                             }
                },
                updateData);
        }

        /// <summary>
        /// 库存量和可用量检查
        /// </summary>
        /// <param name="invs"></param>
        /// <param name="qty"></param>
        private void CheckInventoryQty(List<vinventory_std> invs, decimal qty)
        {
            // An empty list is rejected before summing; otherwise the sum would be 0 and the
            // failure would surface as a less specific quantity error.
            if (!invs.Any())
            {
                throw new Exception("未获取到可用库存,请检查");
            }
            // The check uses the sum of AVAILABLE_QTY across all rows, so stock spread over
            // several rows may together cover qty.
            if (invs.Sum(x => x.AVAILABLE_QTY) < qty)
            {
                throw new Exception("库存可移动量小于待移动量,请检查");
            }
        }
    }
}
