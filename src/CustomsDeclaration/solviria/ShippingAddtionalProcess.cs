/*
 * Applies a batch of shipping detail history rows to the pallets, grid ports and stockup records
 * they touch. Exceute stores the batch through Init and validates every pallet before any entity
 * is changed. It then reduces pallet contents, frees matching grid ports and recomputes stockup
 * quantities and statuses, from detail line to order to process flow. Pallet details and location
 * areas are loaded on first use and cached in fields, so Init must run before either property is
 * read. Entities are changed in place and no save call is made here.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.Framework;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria
{
    public partial class ShippingAddtionalProcess : IDataProcessor<shipping_detail_history>
    {
        private CrudRepositoryBase repo;
        private UnitOfWorkWrap<scmwmsContext> unitOfWork;
        /// <summary>
        /// The batch set by Init; every later step reads it instead of a parameter.
        /// </summary>
        private List<shipping_detail_history> sdhs;
        /// <summary>
        /// Distinct pallet ids of the batch, leaving out rows whose LPN_ID is empty after
        /// GetRealString, so such rows take no part in pallet validation or pallet updates.
        /// </summary>
        private List<string> lpnIds;
        private List<string> orderIds;
        private IWmsWorkContext unity;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public ShippingAddtionalProcess(CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWork, IWmsWorkContext unity)
        {
            this.repo = repo;
            this.unitOfWork = unitOfWork;
            this.unity = unity;
        }
        private Dictionary<string, List<lpn_detail>> lpnDetails;
        private List<v_location_distinct_area> locAreas;

        /// <summary>
        /// Pallet detail rows of all batch pallets, grouped by TO_LPN_ID and queried once on first
        /// read; a pallet with no rows has no key, which CheckLpnDetailExist turns into a business
        /// error.
        /// </summary>
        private Dictionary<string, List<lpn_detail>> LpnDetails
        {
            get
            {
                if (lpnDetails == null)
                {
                    lpnDetails = repo.GetByQuery<lpn_detail>(x => lpnIds.Contains(x.TO_LPN_ID))
                        .GroupBy(x => x.TO_LPN_ID).ToDictionary(x => x.Key, x => x.ToList());
                }

                return lpnDetails;
            }
        }

        /// <summary>
        /// Area of each distinct location in the batch, queried once on first read and used by
        /// IsAreaMatch.
        /// </summary>
        private List<v_location_distinct_area> LocAreas
        {
            get
            {
                if (locAreas == null)
                {
                    var locIds = sdhs.Select(x => x.LOC).Distinct().ToList();
                    locAreas = repo.GetByQuery<v_location_distinct_area>(x => locIds.Contains(x.LOC));
                }
                return locAreas;
            }
        }

        public void Init(List<shipping_detail_history> sdhs)
        {
            this.sdhs = sdhs;
            lpnIds = sdhs.Where(x => !string.IsNullOrEmpty(x.LPN_ID.GetRealString())).Select(x => x.LPN_ID).Distinct().ToList();
            orderIds = sdhs.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
        }

        public void Exceute(List<shipping_detail_history> data)
        {
            // A null or empty batch does nothing; Init is not even called.
            if (data == null || !data.Any()) return;
            Init(data);
            // Validate throws on the first bad pallet, before any pallet, grid port or stockup
            // record is modified.
            Validate();
            LpnDetailShipping();
            ReleaseGridPort();   //释放格口
            UpdateStockupDatas();//更新备货单数据
        }

        private void LpnDetailShipping()
        {
            foreach (var lpnId in lpnIds)
            {
                // Pallets with case codes move individual case rows to Shipping, while plain
                // pallets have their single row's quantity reduced.
                if (HasLpnCaseCode(lpnId))
                {
                    HasCodeLpnDetailShipping(lpnId); //托盘中的箱码状态改为出库
                }
                else
                {
                    NotCodeLpnDetailShipping(lpnId); //修改托盘上的箱码数量
                }
            }
            // Every batch row is flagged, including rows without a pallet.
            sdhs.ForEach(x => { x.SDH_UDF1 = "Y"; });
        }

        /// <summary>
        /// 释放格口：将订单对应的格口设置为空闲
        /// </summary>
        public void ReleaseGridPort()
        {
            // Only splits whose wave holds a shipped order and whose area matches that order's
            // shipped locations are returned.
            var assignGridPorts = GetAssignGridPorts();
            if (!assignGridPorts.Any()) return;

            var gridPortIds = assignGridPorts.Select(x => x.GRID_PORT_ID).ToList();
            repo.GetByQuery<grid_port>(x => gridPortIds.Contains(x.GRID_PORT_ID))
                .ForEach(x => {
                    x.STATUS = GridPortStatus.New;
                });

            // The split rows themselves are flagged so the release is recorded on them, not only
            // on the grid ports.
            assignGridPorts.ForEach(x => { x.WPTCS_UDF1 = "Y"; });
        }

        public List<wave_pick_task_customer_split> GetAssignGridPorts()
        {
            List<wave_pick_task_customer_split> wptcss = new List<wave_pick_task_customer_split>();
            var waveOrderIds = GetWaveOrderIds();
            // Indexing waveOrderIds by WAVE_ID below cannot miss, because this query only returns
            // splits whose wave is a key.
            var raskCustomers = repo.GetByQuery<wave_pick_task_customer_split>(x => waveOrderIds.Keys.Contains(x.WAVE_ID));
            foreach (var assignGridPort in raskCustomers)
            {
                if (IsAreaMatch(assignGridPort, waveOrderIds[assignGridPort.WAVE_ID]))
                {
                    wptcss.Add(assignGridPort);
                }
            }
            return wptcss;
        }

        private bool IsAreaMatch(wave_pick_task_customer_split assignGridPort, List<string> orderIds)
        {
            // Here orderIds is the parameter (the wave's shipped orders), not the field. Example:
            // wave W1 with orders O1 and O2 shipped from L1 (area A) and L2 (area B) gives areas A
            // and B, so a split with AREA_ID A matches.
            var locIds = sdhs.Where(x => orderIds.Contains(x.SHIPPING_ORDER_ID)).Select(x => x.LOC).Distinct().ToList();
            var areaIds = LocAreas.Where(x => locIds.Contains(x.LOC)).Select(x => x.AREA_ID).Distinct().ToList();
            return areaIds.Contains(assignGridPort.AREA_ID);
        }

        /// <summary>
        /// 处理托盘上有多个箱码信息的情况
        /// </summary>
        /// <param name="lpnId"></param>
        private void HasCodeLpnDetailShipping(string lpnId)
        {
            var lpnSdhs = sdhs.Where(x => x.LPN_ID == lpnId).ToList();
            // Newest received case rows come first, so the most recently created cases are the
            // ones marked as shipping.
            var receiveds = LpnDetails[lpnId].Where(x => x.STATUS == LpnDetailStatus.Received.Ordinal())
                .OrderByDescending(x => x.CREATED_DATE).ToList();
            decimal shippedQty = lpnSdhs.Sum(x => x.SHIPPED_QTY) ?? 0;
            if (shippedQty > receiveds.Count)
            {
                throw new BusinessException("托盘" + lpnId + ",发货箱数不能大于箱码数量");
            }
            // Example: 5 received cases and 3 shipped gives the 3 newest rows the Shipping status,
            // and the other 2 stay Received.
            receiveds.Take(shippedQty.ToIntNum()).ForEach(l => { l.STATUS = LpnDetailStatus.Shipping.Ordinal(); });
        }

        /// <summary>
        /// 处理托盘上没有箱码信息的情况
        /// </summary>
        /// <param name="lpnId"></param>
        private void NotCodeLpnDetailShipping(string lpnId)
        {
            //减去托盘数量，并修改状态
            var lpn = LpnDetails[lpnId].First();
            // Example: QTY 10 with 4 shipped leaves 6 and the row keeps its status; 10 shipped
            // leaves 0 and the row becomes Shipping.
            lpn.QTY = lpn.QTY - GetLpnShippedQty(lpnId);
            if (lpn.QTY <= 0)
                lpn.STATUS = LpnDetailStatus.Shipping.Ordinal();
        }

        private void Validate()
        {
            foreach (var lpnId in lpnIds)
            {
                // The existence check must come first, since the next two index LpnDetails[lpnId]
                // and would otherwise fail with a missing key instead of a business error.
                CheckLpnDetailExist(lpnId);
                CheckLpnDetailIsReceved(lpnId);
                CheckLpnShippedQtyIsMoreCaseQty(lpnId);
            }
        }

        //校验托盘数据是否存在
        private void CheckLpnDetailExist(string lpnId)
        {
            if (!LpnDetails.ContainsKey(lpnId))
            {
                throw new BusinessException("托盘" + lpnId + "箱码信息不存在");
            }
        }

        //校验托盘是否是收货状态
        private void CheckLpnDetailIsReceved(string lpnId)
        {
            if (!LpnDetails[lpnId].Any(x => x.STATUS == LpnDetailStatus.Received.Ordinal()))
            {
                throw new BusinessException("托盘" + lpnId + "不为收货状态");
            }
        }

        //校验订单托盘发货箱数
        private void CheckLpnShippedQtyIsMoreCaseQty(string lpnId)
        {
            // Case-code pallets compare against the count of received case rows and plain pallets
            // against the single row's QTY, as GetLpnCaseQty decides.
            if (GetLpnShippedQty(lpnId) > GetLpnCaseQty(lpnId))
            {
                throw new BusinessException("托盘" + lpnId + "发货箱数不能大于箱码数量");
            }
        }

        /// <summary>
        /// 获取托盘实发箱数
        /// </summary>
        private decimal GetLpnShippedQty(string lpnId)
        {
            return sdhs.Where(x => x.LPN_ID == lpnId).Sum(x => x.SHIPPED_QTY) ?? 0;
        }

        /// <summary>
        /// 获取托盘箱码数量
        /// </summary>
        private decimal GetLpnCaseQty(string lpnId)
        {
            if (HasLpnCaseCode(lpnId))
            {
                return LpnDetails[lpnId].Where(x => x.STATUS == LpnDetailStatus.Received.Ordinal()).Count();
            }
            else
            {
                return LpnDetails[lpnId].First().QTY ?? 0;
            }
        }

        /// <summary>
        /// 是否有箱码记录
        /// 如果托盘上有多笔箱码记录或者由零散托盘生成的箱码记录，则认为有箱码记录
        /// </summary>
        private bool HasLpnCaseCode(string lpnId)
        {
            // Example: one row with LPN_DUDF10 "Y" is a plain pallet counted by quantity; two
            // rows, or one row with any other LPN_DUDF10, count as case codes.
            return LpnDetails[lpnId].Count > 1 || LpnDetails[lpnId].First().LPN_DUDF10 != "Y";
        }

        private void UpdateStockupDatas()
        {
            // Each query is awaited synchronously through Result; all five are scoped to the
            // batch's orders.
            var stockupDetails = repo.GetByQueryAsync<shipping_stockup_detail>(q => orderIds.Contains(q.SHIPPING_ORDER_ID)).Result;
            var shippingOrderDetails = repo.GetByQueryAsync<shipping_order_detail>(q => orderIds.Contains(q.SHIPPING_ORDER_ID)).Result;
            var shippingOrders = repo.GetByQueryAsync<shipping_order>(q => orderIds.Contains(q.SHIPPING_ORDER_ID)).Result;
            var shippingProcesses = repo.GetByQueryAsync<shipping_process>(q => orderIds.Contains(q.ORDER_ID)).Result;
            // Only process list entries of the Stockup step are loaded, so the flow updates below
            // concern that step alone.
            var shippingProcessLists = repo.GetByQueryAsync<shipping_process_list>(q => orderIds.Contains(q.ORDER_ID) && q.EXECUTE_OPSTEP_SC == OrderOptionStep.Stockup).Result;

            #region 生成备货单明细数据
            foreach (var stockupDetail in stockupDetails)
            {
                stockupDetail.SSD_UDF5 = "箱码发货";
                // Lines never picked are closed, and the next loop excludes closed lines from the
                // order line totals.
                if (stockupDetail.PICKED_QTY == 0)
                {
                    stockupDetail.STOCKUP_STATUS_SC = CommonStatus.Closed;
                    continue;
                }
                stockupDetail.STOCKUP_QTY = stockupDetail.PICKED_QTY;
                stockupDetail.STOCKUP_STATUS_SC = ProcessStatus.Complete;
            }
            #endregion

            #region 生成备货单订单信息
            foreach (var item in shippingOrderDetails)
            {
                var ssds = stockupDetails.Where(w =>
                    w.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && w.ORDER_LINE_ID == item.LINE_ID
                    && w.STOCKUP_STATUS_SC != CommonStatus.Closed).ToList();
                // This loop must follow the detail loop, since it sums the STOCKUP_QTY just set
                // there. Example: ORDER_QTY 10 with 6 stocked gives Processing, 10 or more gives
                // Complete and 0 gives New.
                item.STOCKUP_QTY = ssds.Sum(s => s.STOCKUP_QTY);
                if (item.STOCKUP_QTY == 0) { item.STOCKUP_STATUS_SC = ProcessStatus.New; continue; }
                if (item.STOCKUP_QTY >= item.ORDER_QTY) { item.STOCKUP_STATUS_SC = ProcessStatus.Complete; continue; }
                item.STOCKUP_STATUS_SC = ProcessStatus.Processing;
            }
            #endregion

            #region 生成备货单明细中工作单备货信息
            foreach (var item in shippingOrders)
            {
                var orderDetails = shippingOrderDetails.Where(w => w.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID).ToList();
                // Sums the line quantities updated in the previous loop and compares the total
                // with TOTAL_ORDER_QTY under the same New, Complete or Processing rule.
                item.TOTAL_STOCKUP_QTY = orderDetails.Sum(s => s.STOCKUP_QTY);
                if (item.TOTAL_STOCKUP_QTY == 0) { item.STOCKUP_STATUS_SC = ProcessStatus.New; continue; }
                if (item.TOTAL_STOCKUP_QTY >= item.TOTAL_ORDER_QTY) { item.STOCKUP_STATUS_SC = ProcessStatus.Complete; continue; }
                item.STOCKUP_STATUS_SC = ProcessStatus.Processing;
            }
            #endregion

            foreach (var item in shippingProcessLists)
            {
                // Copies the order status computed above; First requires the entry's order to be
                // among the loaded orders.
                item.PROCESS_STATUS = shippingOrders.First(f => f.SHIPPING_ORDER_ID == item.ORDER_ID).STOCKUP_STATUS_SC;
            }

            var manager = new ProcessStepManager(ProcessStepManager.OT, unity);
            foreach (var item in shippingProcesses)
            {
                var list = shippingProcessLists.First(f => f.ORDER_ID == item.ORDER_ID);
                // The step is registered with the manager before the text form of the flow is
                // generated from it.
                manager.Register(list.EXECUTE_OPSTEP_SC, new List<ProcessStatusList> { new ProcessStatusList { Descr = list.EXECUTE_OPSTEP_DESCR, Status = list.EXECUTE_OPSTEP_SC, SeqNo = list.SEQ_NO ?? 0 } });
                // JSON flows are updated by CommonMethod; any other flow is treated as step names
                // joined by "-->", which are split into a list for the manager.
                if (item.ORDER_OPERATION_FLOW.IsJson())
                {
                    item.ORDER_OPERATION_FLOW = CommonMethod.JsonGenerateOperationFlowStatus(item.ORDER_OPERATION_FLOW, list.EXECUTE_OPSTEP_SC, list.PROCESS_STATUS);
                }
                else
                {
                    item.ORDER_OPERATION_FLOW = manager.GenerateOperationFlowStatus(item.ORDER_ID, item.ORDER_OPERATION_FLOW.Split(new string[] { "-->" }, StringSplitOptions.RemoveEmptyEntries).ToList(), list.PROCESS_STATUS, list.EXECUTE_OPSTEP_DESCR);
                }
            }
        }

        /// <summary>
        /// The shipped orders grouped by their wave (orders without a wave are left out).
        /// </summary>
        private Dictionary<string, List<string>> GetWaveOrderIds()
        {
            // The two ids are projected and materialised before grouping, so the grouping into
            // wave keys runs in memory.
            return repo.GetQueryableByQuery<shipping_order>(x => orderIds.Contains(x.SHIPPING_ORDER_ID) && !string.IsNullOrEmpty(x.WAVE_ID))
                .Select(x => new { x.WAVE_ID, x.SHIPPING_ORDER_ID }).ToList()
                .GroupBy(x => x.WAVE_ID).ToDictionary(x => x.Key, x => x.Select(s => s.SHIPPING_ORDER_ID).ToList());
        }
    }
}
