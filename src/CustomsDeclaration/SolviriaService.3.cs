using Dapper;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ProxyEx;
using SCM.WMS7.Contract.Common.Interface;
using SCM.WMS7.Contract.Common.Interface.Message;
using SCM.WMS7.Contract.Common.MessageContract.Response.Message;
using SCM.WMS7.Contract.WMS7.InterService;
using SCM.WMS7.DTO.BasicFeature;
using SCM.WMS7.DTO.Command;
using SCM.WMS7.DTO.Command.SolviriaPort;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.IService.CustomsDeclaration;
using SCM.WMS7.Model.EFDbContext;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Customs;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Linq;
using System.Linq.Expressions;


namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SolviriaService : AppServiceBase
    {
        /// <summary>
        /// Builds the summary of one picking task; only task detail rows still in New pick status
        /// count toward its orders and picked quantity.
        /// </summary>
        private object GetTaskSummaryInfo(SolviriaService.PickInfo pickInfo)
        {
            var pickTask = (from n in repo.GetQueryableByQuery<wave_pick_task>(n => n.TASK_ID == pickInfo.TASK_ID, false) select new { n.WAVE_ID, n.PICK_AREA }).FirstOrDefault();

            var tmpTaskDetail = repo.GetQueryableByQuery<wave_pick_task_detail>(n => n.TASK_ID == pickInfo.TASK_ID && n.PICK_STATUS == OrderStatus.New, false);
            var tmpDetail = (from n in tmpTaskDetail select new { n.PICKED_QTY, n.SHIPPING_ORDER_ID }).ToList();
            // Ports come from the customer split of the task's whole wave, limited to the task's
            // picking area, not from the task detail rows.
            var tmpOrder = repo.GetQueryableByQuery<wave_pick_task_customer_split>(n => n.WAVE_ID == pickTask.WAVE_ID && n.AREA_ID == pickTask.PICK_AREA, false);
            var tmpPort = (from n in tmpOrder select n.GRID_PORT_ID).Distinct().ToList();
            // WAVE_UDF1 of the wave is returned as the recheck flag.
            string tmpRecheck = (from n in repo.GetQueryableByQuery<wave>(n => n.WAVE_ID == pickTask.WAVE_ID, false) select n.WAVE_UDF1).FirstOrDefault();
            return new
            {
                WaveID = pickTask.WAVE_ID,
                OrderList = tmpDetail.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList(),
                PickedQty = tmpDetail.Sum(s => s.PICKED_QTY),
                PickArea = pickTask.PICK_AREA,
               PortList = tmpPort,
              Recheck = tmpRecheck
            };
        }
        /// <summary>
        /// 分拣汇总查询-根据订单层级数据
        /// </summary>
        /// <param name="groupFields">需要汇总的字段  如：'LOC,SKU'</param>
        public List<ShippingStockupDetailQueryDTO> GetShippingnStockupByWaveTaskGroupSku(string taskId, string orderId, List<string> groupFields,
              QueryModel filter = null, QueryModel wavePickTaskDetailFilter = null)
        {
            //已拣货出库明细
            var tmpTaskDetail = repo.GetQueryableByQuery<wave_pick_task_detail>(n => n.TASK_ID == taskId, true);
            if (wavePickTaskDetailFilter != null)
            {
                tmpTaskDetail = tmpTaskDetail.Where(wavePickTaskDetailFilter);
            }

            //订单查询条件
            if (!string.IsNullOrEmpty(orderId))
            {
                tmpTaskDetail = tmpTaskDetail.Where(n => n.SHIPPING_ORDER_ID == orderId);
            }

            // The detail rows are loaded and then grouped by shipping order in memory, so each
            // order's stock-up lines can be collected separately.
            var groupTaskDetail = tmpTaskDetail.ToList().GroupBy(n => n.SHIPPING_ORDER_ID);

            QueryModel query = new QueryModel();
            foreach (var item in groupTaskDetail)
            {
                // Rows without a stock-up line ID are skipped, and an order with none adds no
                // condition.
                decimal[] lineIds = item.Where(n => n.STOCKUP_LINE_ID.HasValue).Select(n => n.STOCKUP_LINE_ID.Value).Distinct().ToArray();
                if (lineIds.Length > 0)
                {
                    // Both conditions for one order share the OrGroup key "Order,<orderId>", which
                    // ties each order to its own stock-up line IDs.
                    query.Items.Add(new ConditionItem { Field = "SHIPPING_ORDER_ID", Value = item.Key, OrGroup = $"Order,{item.Key}" });
                    query.Items.Add(new ConditionItem { Field = "LINE_ID", Method = QueryMethod.In, Value = lineIds, OrGroup = $"Order,{item.Key}" });
                }
            }
            var tmpShippingStockupDetail = repo.GetQueryableByQuery<shipping_stockup_detail>().Where(query);
            if (filter != null)
                tmpShippingStockupDetail = tmpShippingStockupDetail.Where(filter);
            // The grouping key is built from the caller's fields; with "LOC,SKU", rows with the
            // same location and SKU fall into one group.
            var tmpDetail = tmpShippingStockupDetail.ToList().GroupBy(n => new { UniqueKey = CommonMethod.GenerateUniqueKey<shipping_stockup_detail>(n, groupFields.ToArray()) })
                .Select(n =>
                {
                    // Fields outside the summed quantities are taken from the first row of each
                    // group.
                    ShippingStockupDetailQueryDTO dto = AutoMapper.Mapper.Map<shipping_stockup_detail, ShippingStockupDetailQueryDTO>(n.First());
                        // A null quantity counts as zero, so rows of 3, null and 2 sum to 5.
                        dto.STOCKUP_QTY = n.Sum(m => m.STOCKUP_QTY ?? 0);
                        dto.PICKED_QTY = n.Sum(m => m.PICKED_QTY ?? 0);

                    return dto;
                });
            return tmpDetail.OrderBy(o => o.LOC).ToList();
        }
    }
}
