/*
 * Turns submitted warehouse/platform selections into wave pick task customer split rows, one per
 * wave, grid port and matching area, and writes them with generated insert SQL. It also offers
 * status checks a caller can poll until locking or unlocking of shipping orders has finished, plus
 * a per-LPN summary of wave pick task details. AssignWavePickTaskCustomerSplit relies on
 * GetAreaByGridPort to decide which submitted areas a port may serve. That helper throws a
 * BusinessException when nothing matches, which stops the whole assignment.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.CustomsDeclaration.Solviria;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SolviriaService : AppServiceBase
    {
        /// <summary>
        /// 分配格口区波次计划任务客户子单
        /// </summary>
        /// <param name="gridPortIds">拣货格口</param>
        /// <param name="wavePickTaskDatas">波次计划任务数据</param>
        /// <param name="waveDatas">波次单数据</param>
        /// <param name="wavePickTaskCustomerSplitDatas">波次计划任务客户子单数据</param>
        /// <param name="datas">数据</param>
        private void AssignWavePickTaskCustomerSplit(List<string> gridPortIds, List<wave_pick_task> wavePickTaskDatas, List<wave> waveDatas, List<wave_pick_task_customer_split> wavePickTaskCustomerSplitDatas,
            List<WareHouseAndPlatformDTO> datas)
        {
            // Grid ports are loaded once up front. Each port id later taken from datas must be
            // among them, or First throws InvalidOperationException.
            var gridPortDatas = repo.GetByQuery<grid_port>(q => gridPortIds.Contains(q.GRID_PORT_ID));
            var wavePickTaskCustomerSplitAddDatas = new List<wave_pick_task_customer_split>();
            foreach (var item in datas)
            {
                // WAVE_ID, GRID_PORT_ID and AREA_ID on each item are comma-separated lists with
                // empty entries dropped. For example, "W1,,W2" yields W1 and W2, and only waves in
                // waveDatas with those ids are visited.
                foreach (var witem in waveDatas.Where(w => item.WAVE_ID.Split(",", StringSplitOptions.RemoveEmptyEntries).Contains(w.WAVE_ID)).ToList())
                {
                    foreach (var gridPortitem in item.GRID_PORT_ID.Split(",", StringSplitOptions.RemoveEmptyEntries).ToList())
                    {
                        var gridPortData = gridPortDatas.First(f => f.GRID_PORT_ID == gridPortitem);
                        // A null or empty result means the port has neither an area list nor a
                        // zone list, so the port is skipped. A port whose lists exist but match no
                        // submitted area throws instead.
                        var areaIds = GetAreaByGridPort(item.AREA_ID.Split(",", StringSplitOptions.RemoveEmptyEntries).ToList(), gridPortData);
                        if (areaIds != null && areaIds.Any())
                        {
                            foreach (var aitem in areaIds)
                            {
                                // A row is built only when some pick task of this wave is in this
                                // area. Areas with no work produce nothing.
                                if (wavePickTaskDatas.Any(a => a.WAVE_ID == witem.WAVE_ID && a.PICK_AREA == aitem))
                                {
                                    var data = new wave_pick_task_customer_split();
                                    data.GUID = Guid.NewGuid().ToString("N");
                                    // This stores the single port being looped, so each row
                                    // carries its own GRID_PORT_ID.
                                    data.GRID_PORT_ID = gridPortitem;
                                    data.WAVE_ID = witem.WAVE_ID;
                                    data.AREA_ID = aitem;
                                    // The customer is left blank here.
                                    data.CUSTOMER_ID = "";
                                    data.GRID_PORT_TYPE = gridPortData.GRID_PORT_TYPE;
                                    data.WPTCS_UDF1 = "N";
                                    CommonMethod.AutoFillModelData(data, Unity, true, true);
                                    wavePickTaskCustomerSplitAddDatas.Add(data);
                                }
                            }
                        }
                    }
                }
            }
            // SQL is generated only after every loop has finished. Any exception thrown earlier
            // therefore leaves no rows written. WAVE_ID, AREA_ID and GRID_PORT_ID are passed as
            // the key columns together with the WPTCS_UDF1 condition, and each row here sets that
            // field to "N".
            var sqls = CommonMethod.EntityConvertToIgnoreKeyInsertSqlStr(false, wavePickTaskCustomerSplitAddDatas, false, new List<string>() { "(WPTCS_UDF1 IS NULL OR WPTCS_UDF1 = '' OR WPTCS_UDF1 = 'N')" }, "WAVE_ID", "AREA_ID", "GRID_PORT_ID");
            // The statements run one at a time in list order.
            sqls.ForEach(f => { UnitOfWorkWrap.ExecuteSqlRaw(f); });
        }


        /// <summary>
        /// 格口和针对格口的区域匹配
        /// </summary>
        /// <param name="areaIds"></param>
        /// <param name="gridPortData"></param>
        /// <returns></returns>
        private List<string> GetAreaByGridPort(List<string> areaIds, grid_port gridPortData)
        {
            // A port's own area list takes precedence over its zone list. The zone list is
            // consulted only when the area list is blank.
            if (!string.IsNullOrWhiteSpace(gridPortData.GRID_PORT_AREA_ID))
            {
                // Intersects the port's areas with the submitted ones. For example, port "A1,A2"
                // with submitted [A2, A3] returns [A2].
                var areaDatas = gridPortData.GRID_PORT_AREA_ID.Split(",", StringSplitOptions.RemoveEmptyEntries).Where(w => areaIds.Contains(w)).ToList();
                if (areaDatas.Any())
                {
                    return areaDatas;
                }
                else
                {
                    throw new BusinessException($"{(C.R("GRID_PORT_ID"))}:{gridPortData.GRID_PORT_ID},{(C.R("提交区域与格口区域不匹配"))}");
                }
            }
            else if (!string.IsNullOrWhiteSpace(gridPortData.GRID_PORT_ZONE_ID))
            {
                var zoneIds = gridPortData.GRID_PORT_ZONE_ID.Split(",", StringSplitOptions.RemoveEmptyEntries).ToList();
                // Loads all area details of the port's zones, keeps those whose area was
                // submitted, and removes duplicate area ids, since one area may appear in several
                // zone rows.
                var areaDatas = repo.GetByQuery<area_detail>(q => zoneIds.Contains(q.ZONE_ID)).ToList().Where(w => areaIds.Contains(w.AREA_ID)).Select(s => s.AREA_ID).Distinct().ToList();
                if (areaDatas.Any())
                {
                    return areaDatas;
                }
                else
                {
                    throw new BusinessException($"{(C.R("GRID_PORT_ID"))}:{gridPortData.GRID_PORT_ID},{(C.R("提交区域与格口区域不匹配"))}");
                }
            }
            // Reached only when both the area list and the zone list are blank.
            return null;
        }

        /// <summary>
        /// 根据订单id判定锁订单状态已完成
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <returns></returns>
        public bool IsShippingOrderStockupComplete(string shippingOrderId)
        {
            var shippingOrderData = repo.GetByID<shipping_order>(shippingOrderId);
            // A missing order counts as not yet locked. Only the Stockup status returns true.
            if (shippingOrderData == null || shippingOrderData.STOCKUP_STATUS_SC != OrderStockupStatus.Stockup)
            {
                //不抛异常，让前端反复判断锁单是否完成
                return false;
            }
            return true;
        }

        /// <summary>
        /// 根据运单号判定取消锁订单已完成
        /// </summary>
        /// <param name="waybillNo"></param>
        /// <returns></returns>
        public bool IsWaybillOrderCancelStockupComplete(string waybillNo)
        {
            // Returns true only when no order with this waybill has a status other than New. A
            // waybill with no matching orders also returns true.
            if (repo.GetQueryableByQuery<shipping_order>(c => c.WAYBILL_NO == waybillNo, false).Any(c => c.STOCKUP_STATUS_SC != CommonStatus.New))
            {
                //不抛异常，让前端反复判断取消锁单是否完成
                return false;
            }
            return true;
        }

        /// <summary>
        /// Get shippingorderIds
        /// </summary>
        /// <param name="waybillNo"></param>
        /// <returns></returns>
        private List<string> GetShippingOrderIds(string waybillNo)
        {
            // Blocks on the asynchronous query and returns the ids of every order sharing the
            // waybill.
            return repo.GetByQueryAsync<shipping_order>(q => q.WAYBILL_NO == waybillNo, true, false).Result.Select(c => c.SHIPPING_ORDER_ID).ToList();
        }

        /// <summary>
        /// 获取分拣任务LPN-Sku
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        public object GetWavePickTaskGroupByLpn(SearchParameters search)
        {
            // The caller's search model is applied and the result is loaded into memory, so the
            // grouping below runs in memory.
            var query = repo.GetQueryableByQuery<wave_pick_task_detail>(n => true).Where(search.QueryModel)
                .ToList();
            if (query == null || !query.Any())
            {
                return new List<object>();
            }

            var pickIds = query.Select(s => s.PICK_ID).Distinct().ToList().RemoveNull().ToList();
            var lotDatas = new List<lot_attribute>();
            // With no pick ids, lotDatas stays empty and every LOT_ATTR01 is null.
            if (pickIds.Any())
            {
                var pickDatas = repo.GetByQueryAsync<shipping_pick_detail>(q => pickIds.Contains(q.PICK_ID)).Result;
                var lotIds = pickDatas.Select(s => s.LOT).Distinct().ToList().RemoveNull().ToList();
                lotDatas = repo.GetByQueryAsync<lot_attribute>(q =>
                    lotIds.Contains(q.LOT)).Result;
            }
            // Rows are grouped per task, order and LPN, and their quantities are summed. For
            // example, two rows with 3 and 2 give PICKED_QTY 5. SKU, name, location and lot are
            // taken from the group's first row.
            var datas = query.GroupBy(g => new
            {
                g.TASK_ID,
                g.SHIPPING_ORDER_ID,
                g.LPN_ID
            }).Select(s => new
            {
                s.Key.TASK_ID,
                s.Key.SHIPPING_ORDER_ID,
                s.Key.LPN_ID,
                PICKED_QTY = s.Sum(a => a.PICKED_QTY),
                s.First().SKU_ID,
                s.First().SKU_NAME,
                PICK_LOC = s.First().PICK_LOC,
                LOT_ATTR01 = lotDatas.FirstOrDefault(f => f.LOT == s.First().LOT)?.LOT_ATTR01
            }).ToList();
            return datas;
        }
    }
}
