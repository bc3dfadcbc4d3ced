/*
 * Removes shipping orders from a wave and starts a wave run. DeleteWaveDetail keeps only the given
 * orders whose status is New, Cancelled or Closed, then works inside a ReadCommitted transaction.
 * It deletes their pick task details and then deletes or re-statuses the affected pick tasks. It
 * clears the wave link on detail UDF5, wave_detail rows, the orders themselves and stock-up
 * details, commits, then refreshes the wave status and logs the operation. Exceptions inside the
 * transaction are rolled back and returned as an "N" SyncResult rather than thrown. RunWave runs
 * two checks in order and executes the wave only when neither returns an "N" entry.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO.Model;
using SCM.WMS7.DTO.DynamicView;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Common.EFEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Outbound;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 出库单接口
    /// </summary>
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// Each path returns a list with one SyncResult. Order ids come from shippingOrderList when
        /// StringHelper treats it as non-empty; otherwise they come from splitting shippingorderids
        /// on commas, so "A,,B" gives A and B.
        /// </summary>
        public List<SyncResult> DeleteWaveDetail(string waveid, string shippingorderids, List<string> shippingOrderList = null)
        {
            // Repositories and helpers are resolved from this container, and the same container is
            // later passed to CancelShippingOrderIsWave and ShippingOrderOperationNew.
            var context = UnityTool.GetUnityContainer();
            var result = new List<SyncResult>();

            var waveRep = context.Resolve<CrudRepository<wave>>();
            var waveDetailRep = context.Resolve<CrudRepository<wave_detail>>();
            var waveTaskRep = context.Resolve<CrudRepository<wave_pick_task>>();
            var waveTaskDetailRep = context.Resolve<CrudRepository<wave_pick_task_detail>>();
            var shippingOrderRep = context.Resolve<CrudRepository<shipping_order>>();
            var shippingdetailudfRep = context.Resolve<CrudRepository<shipping_detail_udf>>();
            var outboundFunction = context.Resolve<OutboundFunction>();
            var outboundCommonMethod = context.Resolve<OutboundCommonMethod>();
            var unitOfWork = context.Resolve<UnitOfWork<scmwmsContext>>();

            var shippingOrderIds = StringHelper.IsEmpty(shippingOrderList) ? shippingorderids.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList() : shippingOrderList;

            // The transaction spans every delete and update below. It is committed only after
            // unitOfWork.Commit, rolled back in the catch block, and always disposed in finally.
            Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction transaction = unitOfWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
            try
            {
                // Only orders in a removable status are handled below.
                shippingOrderIds = shippingOrderRep.GetByQuery(q => shippingOrderIds.Contains(q.SHIPPING_ORDER_ID)).ToList()
                    .Where(w => w.ORDER_STATUS_SC == CommonStatus.New || w.ORDER_STATUS_SC == CommonStatus.Cancelled || w.ORDER_STATUS_SC == CommonStatus.Closed)
                    .Select(s => { return s.SHIPPING_ORDER_ID; }).ToList();

                // All pick tasks of the wave are loaded so that their task ids can fetch every
                // task detail. delList is the subset of those details that belongs to the filtered
                // orders.
                var waveTaskList = waveTaskRep.GetByQuery(q => q.WAVE_ID == waveid).ToList();

                var taskIds = waveTaskList.Select(n => { return n.TASK_ID; }).ToList();

                var waveTaskDetailList = waveTaskDetailRep.GetByQuery(q => taskIds.Contains(q.TASK_ID));

                var delList = waveTaskDetailList.Where(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID)).ToList();

                // UDF rows are loaded for all filtered orders. Only rows whose order actually had
                // task details deleted, as collected in shippingOrderIds2, get SOD_UDF5 cleared
                // later.
                var shippingDetaiUList = shippingdetailudfRep.GetByQuery(q => shippingOrderIds.Contains(q.SHIPPING_ORDER_ID));

                var shippingOrderIds2 = new List<string>();

                wave_pick_task curWaveTask = null;
                //先拿到WAVE_TASK相关记录，一个wave_task对应多个wave_details
                foreach (var detail in delList.GroupBy(n => { return n.TASK_ID; }))
                {
                    // A matching task always exists, because delList was built from details whose
                    // TASK_ID came from waveTaskList.
                    curWaveTask = waveTaskList.First(n => n.TASK_ID == detail.Key);
                    //检查 提供中任务下没有Pickid的记录，不允许删除
                    var anyNoPickId = detail.ToList().Select(s => { return s.PICK_ID == ""; }).Distinct();
                    // A task still in New status aborts the whole call. The exception reaches the
                    // catch block, which rolls back deletions already queued for earlier task
                    // groups.
                    if (curWaveTask.TASK_STATUS == WaveTaskStatus.New)
                    {
                        throw new BusinessException(String.Format(("存在开放状态的波次拣货任务，请先取消波次拣货任务！").R(), ("WAVE_ID").R(), curWaveTask.WAVE_ID));
                    }
                    // In Provide status, any detail in the group with a null or empty PICK_ID
                    // aborts the operation.
                    if (curWaveTask.TASK_STATUS == WaveTaskStatus.Provide && anyNoPickId.Any())
                    {
                        foreach (var delItem in detail)
                        {
                            if (string.IsNullOrEmpty(delItem.PICK_ID))
                            {
                                throw new BusinessException(String.Format(("拣货任务正在生成不允许删除，稍后再试！").R(), ("WAVE_ID").R(), curWaveTask.WAVE_ID));
                            }
                        }
                    }
                    //删除掉waveTaskDetail中相关的记录
                    foreach (var delItem in detail)
                    {
                        waveTaskDetailRep.Delete(delItem);
                        shippingOrderIds2.Add(delItem.SHIPPING_ORDER_ID);
                        // Removing the detail from the in-memory list means the next query sees
                        // only the task's remaining details.
                        waveTaskDetailList.Remove(delItem);
                    }

                    var otherDetailList = waveTaskDetailList.Where(n => { return n.TASK_ID == detail.Key; }).ToList(); //根据TASK_ID 查询出其他明细，如果其他明细不存在则删除拣货任务

                    // A task left with no details is deleted outright. Otherwise its status is
                    // recomputed from what remains.
                    if (otherDetailList == null || otherDetailList.Count == 0)
                    {
                        waveTaskRep.Delete(curWaveTask);
                    }
                    else
                    {
                        // The status comes from the distinct pick statuses of remaining details
                        // that are not Cancelled. None gives Cancelled. Exactly one that is Picked
                        // gives Picked. Anything else, such as Picked mixed with another status,
                        // gives Picking.
                        var pickStatus = otherDetailList.Where(w => { return w.PICK_STATUS != CommonStatus.Cancelled; }).Select(s => { return s.PICK_STATUS; }).Distinct().ToList();
                        if (pickStatus.Count == 0)
                        {
                            curWaveTask.TASK_STATUS = WaveTaskStatus.Cancelled;
                        }
                        else
                        {
                            if (pickStatus.Count == 1 && pickStatus.First() == OrderStatus.Picked)
                            {
                                curWaveTask.TASK_STATUS = WaveTaskStatus.Picked;
                            }
                            else
                            {
                                curWaveTask.TASK_STATUS = WaveTaskStatus.Picking;
                            }
                        }
                        AutoFillModelData(curWaveTask);
                        waveTaskRep.Update(curWaveTask);
                    }

                }
                // 取消UDF5的波次号
                foreach (var shippingDetailUDF in shippingDetaiUList)
                {
                    if (shippingOrderIds2 != null || shippingOrderIds2.Count == 0)
                    {
                        if (shippingOrderIds2.Contains(shippingDetailUDF.SHIPPING_ORDER_ID))
                        {
                            shippingDetailUDF.SOD_UDF5 = "";
                            shippingdetailudfRep.Update(shippingDetailUDF);
                        }
                    }

                }
                // This check runs after the task deletions have been queued. For a Closed wave it
                // returns one "N" result without committing, and finally disposes the uncommitted
                // transaction.
                var curWave = waveRep.GetByID(waveid);
                if (curWave != null && curWave.WAVE_STATUS_SC == CommonStatus.Closed.ToString())
                {
                    result.Add(new SyncResult()
                    {
                        WH_ID = "",
                        DATA_ID = curWave.WAVE_ID,
                        DATA_LINE_ID = "",
                        IS_OK = "N",
                        ERROR_MSG = "OutboundInfoService_000133".R()   //已关闭的波次不能进行该操作。
                    });
                    return result;
                }
                // The orders are reloaded by the filtered ids. cancelIdList holds only New orders,
                // while calcloidList holds Cancelled and Closed orders plus the New ones.
                var shippingOrderList2 = shippingOrderRep.GetByQuery(q => shippingOrderIds.Contains(q.SHIPPING_ORDER_ID)).ToList();
                //出库指令为新建时，打回拣货排队状态；
                var cancelIdList = shippingOrderList2.Where(w => w.ORDER_STATUS_SC == CommonStatus.New).Select(s => { return s.SHIPPING_ORDER_ID; }).ToList();


                var calcloidList = shippingOrderList2.Where(w => w.ORDER_STATUS_SC == CommonStatus.Cancelled || w.ORDER_STATUS_SC == CommonStatus.Closed).Select(s => { return s.SHIPPING_ORDER_ID; }).ToList();
                calcloidList.AddRange(cancelIdList);

                // This list is empty when none of the given orders passed the status filter at the
                // start. The call then returns an "N" result keyed by the raw input string.
                if (calcloidList.Count == 0)
                {
                    result.Add(new SyncResult()
                    {
                        WH_ID = "",
                        DATA_ID = shippingorderids,
                        DATA_LINE_ID = "",
                        IS_OK = "N",
                        ERROR_MSG = "OutboundInfoService_000277".R()    //该出库单状态不可取消波次！
                    });
                    return result;
                }

                //删除wave_detail表对应的内容
                waveDetailRep.Delete(d => d.WAVE_ID == waveid && calcloidList.Contains(d.SHIPPING_ORDER_ID));

                //取消出库单绑定波次
                outboundFunction.CancelShippingOrderIsWave(cancelIdList, context);

                // Every reloaded order gets a status-adjustment log entry and has its WAVE_ID
                // cleared. Only New orders were also passed to CancelShippingOrderIsWave above.
                foreach (var shippingOrder in shippingOrderList2)
                {
                    outboundCommonMethod.ShippingOrderOperationNew(shippingOrder.SHIPPING_ORDER_ID,
                        string.Empty, "OutboundInfoService_000019", string.Empty, //状态调整
                                                                  "OutboundInfoService_000278", context, unitOfWork, operationType: "WAVE");  //取消出库单绑定波次

                    // Once the status update for an order is logged, its wave link is cleared
                    // before the batch commit below.
                    shippingOrder.WAVE_ID = null;
                    AutoFillModelData(shippingOrder);
                }
                //修改月台变更单上的WAVE_ID为空
                context.Resolve<CrudRepositoryBase>().GetByQuery<shipping_stockup_detail>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID)).ForEach(n => n.WAVE_ID = string.Empty);
                // Pending changes are saved through the unit of work first so that they fall
                // inside the transaction, and the transaction commit follows.
                unitOfWork.Commit(true);
                transaction.Commit();
                // After the commit the container is resolved again and wave_detail is re-queried
                // to choose how the wave status is refreshed.
                context = UnityTool.GetUnityContainer();
                var waveList = context.Resolve<CrudRepository<wave_detail>>().GetByQuery(q => q.WAVE_ID == waveid).ToList();
                // If details remain, the status update is driven by one remaining order id. If the
                // wave is now empty, it is driven by the wave id itself.
                if (waveList.Count > 0)
                {
                    outboundCommonMethod.UpdateWaveStatus(shippingorderid: waveList.FirstOrDefault().SHIPPING_ORDER_ID, waveid: "");
                }
                else
                {
                    outboundCommonMethod.UpdateWaveStatus(shippingorderid: "", waveid: waveid);
                }
                // On success DATA_ID carries the raw shippingorderids string, not the filtered
                // list.
                result.Add(new SyncResult()
                {
                    WH_ID = "",
                    DATA_ID = shippingorderids,
                    DATA_LINE_ID = "",
                    IS_OK = "Y",
                    ERROR_MSG = "TradePartner_000012".R()
                });
                // The wave operation is logged only after the commit and the status refresh have
                // succeeded.
                OperationLog(new List<string> { waveid }, "OutboundInfoService_000448", "WAVE", isToRequest: true);
            }
            catch (Exception ex)
            {
                // The message combines the localized failure text with the exception message, so
                // business errors thrown above reach the caller as text.
                transaction.Rollback();
                result.Add(new SyncResult()
                {
                    WH_ID = "",
                    DATA_ID = shippingorderids,
                    DATA_LINE_ID = "",
                    IS_OK = "N",
                    ERROR_MSG = ("OutboundInfoService_000081".R() + ":" + ex.Message) //"取消失败"
                });
            }
            finally
            {
                transaction.Dispose();
            }
            return result;
        }
        /// <summary>
        /// 运行波次
        /// </summary>
        /// <param name="waveTemplateId"></param>
        /// <param name="shippingOrderIds"></param>
        /// <returns></returns>
        public List<SyncResult> RunWave(string waveTemplateId, List<string> shippingOrderIds)
        {
            /// 检查是否可以运行波次 检查出库单状态
            List<SyncResult> result = CheckRunWaveShippingOrder(shippingOrderIds);
            // Any "N" from the order status check stops the run before the template is examined.
            if (result.Exists(x => x.IS_OK == "N"))
            {
                return result;
            }
            //检查模板是否可以执行波次
            result = this.CheckRunWaveTemplate(waveTemplateId, shippingOrderIds.First());
            // The template check receives only the first order id, so First throws on an empty
            // list if the status check lets one through.
            if (result.Exists(x => x.IS_OK == "N"))
            {
                return result;
            }
            //正式运行波次
            return this.ExecWave(waveTemplateId, null, shippingOrderIds);
        }
    }
}
