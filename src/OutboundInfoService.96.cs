/*
 * Runs wave-related outbound operations against the WMS database: it allocates waves, inserts wave
 * log rows, checks whether a set of shipping orders can form one wave, checks a wave template
 * against an order's process, and checks that selected order lines share one lot template.
 * AllocateWayBill and SaveWaveLog open an explicit database transaction around a unit-of-work
 * commit, and catch failures inside it as SyncResult entries with IS_OK "N". The check methods
 * stop at the first rule that fails. AllocateWayBill updates shipping-order status only for waves
 * whose transaction committed, using the same unit of work it used for allocation.
 */
using Panda.DynamicWebApi.Attributes;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework.WebApp.Http;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 出库信息处理
    /// </summary>
    public partial class OutboundInfoService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, IOutboundInfoService
    {
        /// <summary>
        /// 分配
        /// </summary>
        /// <param name="waveids">波次ID字符串，使用逗号分开</param>
        /// <returns></returns>
        public List<SyncResult> AllocateWayBill(string waveids)
        {
            List<SyncResult> resv = new List<SyncResult>();
            // A null or empty id string returns a single "N" result before any container or
            // database access.
            if (string.IsNullOrEmpty(waveids))
            {
                resv.Add(new SyncResult()
                {
                    WH_ID = "",
                    DATA_ID = "",
                    DATA_LINE_ID = "",
                    IS_OK = "N",
                    ERROR_MSG = C.R("OutboundInfoService_000279")
                });
                return resv;
            }
            // Empty segments are dropped, so "W1,,W2" gives ["W1","W2"]. Duplicates are kept, so
            // "W1,W1" processes W1 twice.
            List<string> listKey = waveids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();

            IWmsWorkContext wmswrokContext = UnityTool.GetUnityContainer();
            wmswrokContext = UnityTool.GetUnityContainer();
            // This single unit of work and its DataContext serve every per-wave transaction and
            // the order-status updates after the loop.
            var unitOfWork = wmswrokContext.Resolve<UnitOfWork<Model.Models.scmwmsContext>>();
            var outboundFunc = wmswrokContext.Resolve<Outbound.OutboundFunction>();
            var WaveDetailRepository = wmswrokContext.Resolve<CrudRepository<wave_detail>>();
            var WaveRepository = wmswrokContext.Resolve<CrudRepository<wave>>();
            // Details for all requested waves are loaded in one query. They are filtered per wave
            // in memory inside the loop, and reused afterwards to find the shipping orders to
            // update.
            var readydatas = WaveDetailRepository.GetByQuery(q => listKey.Contains(q.WAVE_ID), true).ToList();
            // Only waves whose transaction committed go in here, so closed waves and rolled-back
            // waves get no order-status update.
            List<string> committedWaveIds = new List<string>();
            foreach (var waveid in listKey)
            {
                // A wave id with no wave row is not treated as closed; it goes on to allocation
                // with whatever details matched it, possibly none.
                var wavermodel = WaveRepository.GetByID(waveid);
                if (wavermodel != null && wavermodel.WAVE_STATUS_SC == CommonStatus.Closed.ToString())
                {
                    //已关闭返回提示
                    resv.Add(new SyncResult()
                    {
                        WH_ID = "",
                        DATA_ID = wavermodel.WAVE_ID,
                        DATA_LINE_ID = "",
                        IS_OK = "N",
                        ERROR_MSG = C.R("OutboundInfoService_000133")
                    });
                    continue;
                }

                // Each wave has its own transaction, so an exception rolls back only that wave's
                // changes and the loop continues with the next id.
                using (var transaction = unitOfWork.DataContext.Database.BeginTransaction())
                {
                    try
                    {
                        var alldetails = readydatas.Where(w => w.WAVE_ID == waveid).ToList();
                        //分配
                        var tempresv = outboundFunc.WaveAllocateWayBill(wmswrokContext, alldetails);
                        // The unit of work is committed first so its pending changes are written
                        // inside the still-open transaction before that transaction commits.
                        unitOfWork.Commit(true);
                        transaction.Commit();
                        // The wave counts as committed even when tempresv holds an "N" entry,
                        // because allocation returned without throwing.
                        committedWaveIds.Add(waveid);
                        // Only the first failing entry from the allocation is reported. With none,
                        // a single success entry is added instead.
                        if (tempresv.FirstOrDefault(f => f.IS_OK == "N") != null)
                        {
                            resv.Add(tempresv.FirstOrDefault(f => f.IS_OK == "N"));
                        }
                        else
                        {
                            // DATA_ID here carries the whole comma-separated input, not the single
                            // wave id.
                            resv.Add(new SyncResult()
                            {
                                WH_ID = "",
                                DATA_ID = waveids,
                                DATA_LINE_ID = "",
                                IS_OK = "Y",
                                ERROR_MSG = C.R("OutboundInfoService_000280")
                            });
                        }

                    }
                    catch (Exception ex)
                    {
                        // A rolled-back wave is never added to committedWaveIds. The message joins
                        // the resource text with the exception message.
                        transaction.Rollback();
                        resv.Add(new SyncResult()
                        {
                            WH_ID = "",
                            DATA_ID = waveids,
                            DATA_LINE_ID = "",
                            IS_OK = "N",
                            ERROR_MSG = C.R("OutboundInfoService_000081") + ":" + ex.Message
                        });
                    }

                }

            }


            // Runs after every wave has been handled. It gets one call per detail row of a
            // committed wave, so an order that appears on several rows is passed several times.
            var basefunc = wmswrokContext.Resolve<Outbound.OutboundCommonMethod>();
            {
                //更新出库单状态
                foreach (var orderId in readydatas.Where(c => committedWaveIds.Contains(c.WAVE_ID)).Select(c => c.SHIPPING_ORDER_ID).ToList())
                {
                    // These updates use the shared unitOfWork outside any explicit transaction and
                    // are persisted by the commit below.
                    basefunc.ShippingOrderOperationNew(orderId, string.Empty, "OutboundInfoService_000019", string.Empty, "OutboundInfoService_000281", wmswrokContext, unitOfWork, null, null, "WAVE");

                }
            }


            // Saves whatever the order-status updates left pending in the unit of work.
            unitOfWork.Commit(true);
            return resv;
        }

        /// <summary>
        /// 保存日志
        /// </summary>
        /// <returns></returns>
        public List<SyncResult> SaveWaveLog(wave_log wavelogModel, SCM.RoleManage.DTO.WHConfigQueryDTO wh = null)
        {
            List<SyncResult> resv = new List<SyncResult>();

            // The child container and its work context are scoped to this call and disposed when
            // the using block ends.
            using (var childScope = Service.Tools.UnityTool.GetCreateChildContainer(ref wh))
            {
                var wmswrokContext = childScope.WorkContext as Quantum.Framework.IWmsWorkContext;

                var reviewrep = wmswrokContext.Resolve<CrudRepository<wave_log>>();
                var unitOfWork = wmswrokContext.Resolve<UnitOfWork<Model.Models.scmwmsContext>>();

                using (var transaction = unitOfWork.DataContext.Database.BeginTransaction())
                {
                    try
                    {

                        // Model fields are auto-filled before ConvertNULL runs, so the conversion
                        // sees the filled values before the insert.
                        AutoFillModelData<wave_log>(wavelogModel);
                        CommonMethod.ConvertNULL<wave_log>(wavelogModel, true);

                        reviewrep.Insert(wavelogModel);
                        // The unit-of-work commit writes the insert inside the open transaction;
                        // the transaction commit then makes it durable.
                        unitOfWork.Commit(true);
                        transaction.Commit();
                        resv.Add(new SyncResult()
                        {
                            WH_ID = "",
                            DATA_ID = wavelogModel.TRANSACTION_ID,
                            DATA_LINE_ID = "",
                            IS_OK = "Y",
                            ERROR_MSG = C.R("ReviewService_000016"),
                        });
                    }
                    catch (Exception ex)
                    {
                        // On failure the insert is rolled back and the result still carries the
                        // model's TRANSACTION_ID.
                        transaction.Rollback();
                        resv.Add(new SyncResult()
                        {
                            WH_ID = "",
                            DATA_ID = wavelogModel.TRANSACTION_ID,
                            DATA_LINE_ID = "",
                            IS_OK = "N",
                            ERROR_MSG = C.R("OutboundInfoService_000081") + ":" + ex.Message,
                        });
                    }

                };
            }
            return resv;
        }

        /// <summary>
        /// 判断订单是否可以波次
        /// </summary>
        /// <param name="shippingOrderIds"></param>
        /// <returns></returns>
        public List<SyncResult> CheckRunWaveShippingOrder(List<string> shippingOrderIds)
        {
            var resv = new List<SyncResult>();
            // A null or empty list fails before any query is run.
            if (shippingOrderIds == null || !shippingOrderIds.Any())
            {
                resv.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = C.R("WebApiService_000368") }); return resv;
            }
            // Duplicate ids are rejected outright, e.g. [A,A,B] has 2 distinct ids against a count
            // of 3.
            if (shippingOrderIds.Distinct().Count() != shippingOrderIds.Count())
            {
                resv.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = C.R("Outbound_001174") }); return resv;
            }
            var crud = Unity.Resolve<CrudRepository>();
            var listOrder = crud.GetByQuery<shipping_order>(x => shippingOrderIds.Contains(x.SHIPPING_ORDER_ID));
            if (listOrder == null || !listOrder.Any())
            {
                resv.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = C.R("Outbound_001175") }); return resv;
            }

            //出库单如果不存在
            var noOrders = shippingOrderIds.Except(listOrder.Select(x => x.SHIPPING_ORDER_ID));
            // Lists the requested ids that have no order row, e.g. A,B requested with only A found
            // puts "B" into the formatted message.
            if (noOrders != null && noOrders.Any())
            {
                var temp = string.Join(",", noOrders);
                resv.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = string.Format(C.R("WebApiService_000369"), temp) }); return resv;
            }

            //出库单状态
            if (listOrder.GroupBy(x => x.ORDER_STATUS_SC).Count() > 1)
            {
                // Every selected order must share one ORDER_STATUS_SC.
                resv.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = C.R("Outbound_001176") }); return resv;
            }
            //出库单是否已波次
            if (listOrder.Exists(x => x.IS_WAVE == "Y"))
            {
                // A single order already flagged as waved rejects the whole selection.
                resv.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = C.R("Outbound_001177") }); return resv;
            }

            //判断操作流程一致性
            var listShippingProcess = crud.GetByQuery<shipping_process_list>(x => shippingOrderIds.Contains(x.ORDER_ID));
            // Holds one process signature string per order that has process rows. An order with no
            // rows forms no group and is skipped by both checks below.
            List<string> ListOpstep = new List<string>();
            foreach (var item in listShippingProcess.GroupBy(x => x.ORDER_ID).ToList())
            {
                // Each order's process must include a Wave step, otherwise the selection fails.
                if (!item.ToList().Exists(x => x.EXECUTE_OPSTEP_SC == OrderOptionStep.Wave))
                {
                    resv.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = C.R("Outbound_001178") }); return resv;
                }


                // The signature joins each step code with its SEQ_NO, sorted as strings; e.g. rows
                // (X,2) and (Y,1) give "X2,Y1". Sorting makes the signature independent of row
                // order.
                List<string> tempstr = item.Select(x => string.Format("{0}{1}", x.EXECUTE_OPSTEP_SC, x.SEQ_NO)).OrderBy(y => y).ToList();
                ListOpstep.Add(string.Join(",", tempstr));
            }
            //选择出库单的流程必须一致
            if (ListOpstep.GroupBy(x => x).Count() > 1)
            {
                // More than one distinct signature means the orders follow different processes.
                resv.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = C.R("Outbound_001179") }); return resv;
            }

            // The only success path returns a single "Y" entry.
            resv.Add(new SyncResult() { IS_OK = "Y" });
            return resv;
        }



        /// <summary>
        /// 检查是否可以执行波次模板
        /// </summary>
        /// <param name="waveTemplateId"></param>
        /// <param name="shippingOrderId"></param>
        /// <returns></returns>
        private List<SyncResult> CheckRunWaveTemplate(string waveTemplateId, string shippingOrderId)
        {
            // Success returns an empty list, so callers must treat "no entries" as a pass.
            var resv = new List<SyncResult>();
            if (string.IsNullOrEmpty(waveTemplateId))
            {
                resv.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = C.R("波次模板编号不能为空！") });
                return resv;
            }
            var crud = Unity.Resolve<CrudRepository>();
            var waveTemplate = crud.GetByID<wave_template>(waveTemplateId);
            if (waveTemplate == null)
            {
                resv.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = C.R("波次模板不存在！") });
                return resv;
            }
            // The process row is looked up by the shipping order id used as its key.
            var shippingOrderProcess = crud.GetByID<shipping_process>(shippingOrderId);
            // A missing process row fails with the same message as a mismatched
            // wave-after-allocate flag.
            if (shippingOrderProcess == null || shippingOrderProcess.IS_ORDER_WAVE_AFTER_ALLOCATE != waveTemplate.IS_WAVE_AFTER_ALLOCATE)
            {
                resv.Add(new SyncResult()
                {
                    IS_OK = "N",
                    ERROR_MSG = C.R("出库订单和模板的【波次优先】不匹配！")
                });
                return resv;
            }
            // Only a template with a stock-up mode set requires the order's IS_ORDER_STOCKUP to be
            // "Y".
            if (!string.IsNullOrWhiteSpace(waveTemplate.WAVE_STOCKUP_MODE) && shippingOrderProcess.IS_ORDER_STOCKUP != "Y")
            {
                resv.Add(new SyncResult()
                {
                    IS_OK = "N",
                    ERROR_MSG = C.R("出库订单没有备货流程，和模板不匹配！")
                });
                return resv;
            }
            return resv;
        }

		/// <summary>
		/// Returns (message, lotTemplateId). An empty message means success and carries the shared
		/// lot template id; otherwise the id is left empty.
		/// </summary>
		public Tuple<string, string> CheckStatusAndGetLotTemplateID(string shippingorderids)
		{
            string msg = string.Empty;
            string lotTemplateId = string.Empty;

            if (string.IsNullOrEmpty(shippingorderids))
            {
                msg = C.R("未获取到要修改的数据");
                return new Tuple<string, string>(msg, lotTemplateId);
            }
            var shippingOrderLineRepository = Unity.Resolve<CrudRepository<shipping_order_detail>>();
            var skuRepository = Unity.Resolve<CrudRepository<sku>>();
            // Split keeps empty segments, so a trailing comma adds an empty id to the lookup.
            var shippingOrderIDS = shippingorderids.Split(',').ToList();
            var shippingOrderLineData = shippingOrderLineRepository.GetByIDs(u => u.SHIPPING_ORDER_ID, shippingOrderIDS);
            if (shippingOrderLineData == null || shippingOrderLineData.Count() <= 0)
            {
                msg = C.R("未获取到要修改的数据");
                return new Tuple<string, string>(msg, lotTemplateId);
            }
            // A line in any status other than New blocks the whole request.
            if (shippingOrderLineData.Any(p => p.ORDER_STATUS_SC != OrderStatus.New))
            {
                msg = C.R("存在非开放状态的数据，不允许修改");
                return new Tuple<string, string>(msg, lotTemplateId);
            }
            var skuLotTemplateIds = new List<string>();
            var lstSkuIds = shippingOrderLineData.Select(p => p.SKU_ID).ToList();
            // Lot templates come from the matched SKU rows rather than from the order lines, so
            // several lines with the same SKU count once.
            var skuList = skuRepository.GetByQuery(s => lstSkuIds.Contains(s.SKU_ID), true).ToList();
            if (skuList != null && skuList.Any())
            {
                skuLotTemplateIds = skuList.Select(s => s.LOT_TEMPLATE_ID).ToList();
            }
            // Exactly one distinct value is required. If no SKU matched, the count is 0 and the
            // mismatch message is returned. If all SKUs have a null template, that null is
            // returned as the id.
            if (skuLotTemplateIds.Distinct().Count() == 1)
            {
                lotTemplateId = skuLotTemplateIds.FirstOrDefault();
            }
            else
            {
                msg = C.R("勾选行货品的批次模板不一致");
            }
            return new Tuple<string, string>(msg, lotTemplateId);
        }
    }
}
