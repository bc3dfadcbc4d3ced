/*
 * Collapses shipping pick or stockup detail rows into one row per combination of caller-chosen
 * fields, summing their quantity columns, and narrows pick details to the rows at the next
 * location from a given one. It also reads paged shipping detail and serial history rows as DTOs,
 * and moves a list of shipping orders back to open or out of closed state. Each order runs in its
 * own transaction and gets its own Y/N result. Finally it records serial numbers against a pick
 * detail, checking for ones already stored and inserting the new rows in one batch before
 * committing the unit of work.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Common.Enum;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.KPI;
using SCM.WMS7.DTO.Modle.Receipt;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.StockTake.Modle;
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
    /// 对外
     /// </summary>
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// 按字段组合分组
        /// </summary>
        /// <param name="data"></param>
        /// <param name="groupFieldIds"></param>
        /// <returns></returns>
        public List<ShippingPickDetailQueryDTO> ToGroupByFieldIds(List<ShippingPickDetailQueryDTO> data, List<string> groupFieldIds)
        {
            // With no rows or no grouping fields, the same list instance is returned ungrouped, so
            // callers cannot rely on getting a new list or a filled PickIds.
            if ((data == null || data.Count == 0) || (groupFieldIds == null || !groupFieldIds.Any())) return data;
            List<ShippingPickDetailQueryDTO> realData = new List<ShippingPickDetailQueryDTO>();

            var groupIndexData = new Dictionary<string, List<ShippingPickDetailQueryDTO>>();
            var fieldIdArr = groupFieldIds.ToArray();
            foreach (var item in data) {
                var groupByObj = new ShippingPickDetailQueryDTO();
                // The blank object is filled from item with fieldIdArr passed in, and only that
                // object feeds the key, so rows that agree on the chosen fields share a bucket
                // whatever their other columns hold.
                DTO.AutoMapper.Extend(groupByObj, item, string.Empty, false, null, fieldIdArr);
                var groupKey = CommonMethod.GenerateUniqueKey<ShippingPickDetailQueryDTO>(groupByObj);
                if (!groupIndexData.ContainsKey(groupKey)) {
                    groupIndexData.Add(groupKey, new List<ShippingPickDetailQueryDTO>());
                }
                // Every source row lands in exactly one bucket, so the quantity totals over all
                // buckets equal the totals over the input.
                groupIndexData[groupKey].Add(item);
            }

            // For example, grouping by LOC three rows with LOC A, A, B and PICKED_QTY 2, 3, 4
            // gives two rows: A with 5 and PickIds of both A rows, and B with 4.
            foreach (var item in groupIndexData) {
                //根据唯一字段建立对象，然后动态将本体表和计算字段带入无需修改的值
                var data1 = item.Value.First();
                // The mapped copy takes every non-summed column from the first row of the bucket,
                // so the summed values set below do not overwrite the source row.
                var newRealObj = WmsAutoMapper.Mapper.Map<ShippingPickDetailQueryDTO, ShippingPickDetailQueryDTO>(data1);
                newRealObj.ALLOCATED_QTY = item.Value.Sum(d => d.ALLOCATED_QTY);
                newRealObj.STOCKUP_QTY = item.Value.Sum(d => d.STOCKUP_QTY);
                newRealObj.PICKED_QTY = item.Value.Sum(d => d.PICKED_QTY);
                newRealObj.SHIPPED_QTY = item.Value.Sum(d => d.SHIPPED_QTY);
                newRealObj.REVIEWED_QTY = item.Value.Sum(d => d.REVIEWED_QTY);
                newRealObj.AVAILABLE_QTY = item.Value.Sum(d => d.AVAILABLE_QTY);
                // PickIds keeps the PICK_ID of every merged row in bucket order, so the merged row
                // can be traced back to the original pick details.
                newRealObj.PickIds = item.Value.Select(p => p.PICK_ID).ToList();
                realData.Add(newRealObj);
            }

            data = realData;
            return data;
        }





        /// <summary>
        /// 领料单——》发运OUT
        /// 查看没有拣货库位
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="detailList"></param>
        public  List<ShippingPickDetailQueryDTO> ProcessNextLoc(IWmsWorkContext unity, List<ShippingPickDetailQueryDTO> detailList, string nextVal, string loc)
        {

            // Returns the input as is for null or empty input, before any location service is
            // resolved.
            if (detailList == null || !detailList.Any()) return detailList;
            var allList = detailList.Select(n => n.LOC).Distinct().ToList();
            var locService = unity.Resolve<ILocationService>();
            // nextVal must be a LocDirection member name or number; otherwise Enum.Parse throws
            // and no filtering happens.
            var nLoc = (LocDirection)Enum.Parse(typeof(LocDirection), nextVal);
            // Only the distinct locations present in the details are offered to CalcNextLoc,
            // together with the current loc and direction.
            var nextLoc = locService.CalcNextLoc(allList, loc, nLoc);
            // Every detail at the computed location is returned. The list is empty when no detail
            // matches, for example if CalcNextLoc returns a location outside allList.
            return detailList.Where(n => n.LOC == nextLoc).ToList();
        }





        /// <summary>
        /// 按字段组合分组
        /// </summary>
        /// <param name="data"></param>
        /// <param name="groupFieldIds"></param>
        /// <returns></returns>
        public List<ShippingStockupDetailQueryDTO> ToGroupStockupDatasByFieldIds(List<ShippingStockupDetailQueryDTO> data, List<string> groupFieldIds)
        {
            // Same grouping as the pick version, but only STOCKUP_QTY and PICKED_QTY are summed,
            // and no id list is collected.
            if ((data == null || data.Count == 0) || (groupFieldIds == null || !groupFieldIds.Any())) return data;
            List<ShippingStockupDetailQueryDTO> realData = new List<ShippingStockupDetailQueryDTO>();

            var groupIndexData = new Dictionary<string, List<ShippingStockupDetailQueryDTO>>();
            var fieldIdArr = groupFieldIds.ToArray();
            foreach (var item in data)
            {
                var groupByObj = new ShippingStockupDetailQueryDTO();
                DTO.AutoMapper.Extend(groupByObj, item, string.Empty, false, null, fieldIdArr);
                var groupKey = CommonMethod.GenerateUniqueKey<ShippingStockupDetailQueryDTO>(groupByObj);
                if (!groupIndexData.ContainsKey(groupKey))
                {
                    groupIndexData.Add(groupKey, new List<ShippingStockupDetailQueryDTO>());
                }
                groupIndexData[groupKey].Add(item);
            }

            foreach (var item in groupIndexData)
            {
                //根据唯一字段建立对象，然后动态将本体表和计算字段带入无需修改的值
                var data1 = item.Value.First();
                var newRealObj = WmsAutoMapper.Mapper.Map<ShippingStockupDetailQueryDTO, ShippingStockupDetailQueryDTO>(data1);
                newRealObj.STOCKUP_QTY = item.Value.Sum(d => d.STOCKUP_QTY);
                newRealObj.PICKED_QTY = item.Value.Sum(d => d.PICKED_QTY);
                realData.Add(newRealObj);
            }

            data = realData;
            return data;
        }

        public List<ShippingDetailHistoryQueryDTO> GetShippingDetailHistoryQuery(SearchParameters queryparameters, WHConfigQueryDTO wh = null)
        {
            // A null parameter set is replaced by a default one, so the page query always receives
            // an object.
            queryparameters = queryparameters ?? new SearchParameters();
            var realData = new List<ShippingDetailHistoryQueryDTO>();
            var crudRepository = UnityTool.GetUnityContainer(ref wh).Resolve<CrudRepository<SCM.WMS7.Model.Models.v_shipping_detail_history>>();
            // The page is materialised with ToList before mapping, so the query runs once here
            // rather than during mapping.
            return WmsAutoMapper.Mapper.Map<List<SCM.WMS7.Model.Models.v_shipping_detail_history>, List<ShippingDetailHistoryQueryDTO>>(crudRepository.GetByPage(queryparameters).ToList(), new List<ShippingDetailHistoryQueryDTO>());
        }

        /// <summary>
        /// 发运单返回到激活状态
        /// </summary>
        /// <param name="shippingOrderIds">发运单号</param>
        /// <returns></returns>
        public List<SyncResult> CancelShippingOrderToOpen(List<string> shippingOrderIds)
        {
            // Each order gets its own transaction, so one failure is recorded as N with its
            // message and does not undo orders already committed. A null id list throws at the
            // foreach.
            var shippingService = unity.Resolve<IShippingService>();
            var data = new List<SyncResult>();
            foreach (var shippid in shippingOrderIds)
            {
                // Isolation is set to ReadCommitted here, while ShippingOrderRevokerClosed uses
                // the provider's default.
                using (var tran = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
                {
                    try
                    {
                        shippingService.CancelToOpen(shippid);
                        tran.Commit();
                        data.Add(new SyncResult() { IS_OK = "Y", DATA_ID = shippid });
                    }
                    catch (Exception ex)
                    {
                        data.Add(new SyncResult() { IS_OK = "N", DATA_ID = shippid, ERROR_MSG = ex.Message });
                        // A failed rollback is only logged, so the loop still reaches the
                        // remaining orders and the N result added above is kept.
                        try
                        {
                            tran.Rollback();
                        }
                        catch (Exception ex2)
                        {
                            LogExExt.LogFullException("CancelShippingOrderToOpen:", ex2);
                        }
                    }
                }
            }
            return data;
        }

        /// <summary>
        /// 发运单关闭后撤消关闭
        /// </summary>
        /// <param name="shippingOrderIds">发运单号</param>
        /// <returns></returns>
        public List<SyncResult> ShippingOrderRevokerClosed(List<string> shippingOrderIds)
        {
            var shippingService = unity.Resolve<IShippingService>();
            var data = new List<SyncResult>();
            foreach (var shippid in shippingOrderIds)
            {
                // Per-order transaction as in CancelShippingOrderToOpen, with results in the same
                // order as the input ids.
                using (var tran = _unitofWork.DataContext.Database.BeginTransaction())
                {
                    try
                    {
                        shippingService.RevokerClosed(shippid);
                        tran.Commit();
                        data.Add(new SyncResult() { IS_OK = "Y", DATA_ID = shippid });
                    }
                    catch (Exception ex)
                    {
                        LogEx.LogError("ShippingOrderRevokerClosed-" + shippid, ex);
                        data.Add(new SyncResult() { IS_OK = "N", DATA_ID = shippid, ERROR_MSG = ex.Message });
                        // This rollback has no inner catch, so an exception it throws leaves the
                        // method and the results gathered so far are not returned.
                        tran.Rollback();
                    }
                }
            }
            return data;
        }


        public List<ShippingSerialDetailHistoryQueryDTO> GetShippingSerialDetailHistoryByQuery(SearchParameters queryparameters, WHConfigQueryDTO wh)
        {
            var realData = new List<ShippingSerialDetailHistoryQueryDTO>();
            // wh is passed by ref to pick the container, and the generic GetByPage applies
            // queryparameters to shipping_serial_detail_history before the rows are listed.
            var data2 = UnityTool.GetUnityContainer(ref wh).Resolve<CrudRepositoryBase>().GetByPage<shipping_serial_detail_history>(queryparameters).ToList();
            WmsAutoMapper.Mapper.Map<List<SCM.WMS7.Model.Models.shipping_serial_detail_history>, List<ShippingSerialDetailHistoryQueryDTO>>(data2, realData);
            return realData;
        }




        /// <summary>
        /// Inserts one serial history row per serial number for the shipping order that owns
        /// pickId, after checking that none of the serials already exist on that order.
        /// </summary>
        public void SaveShippingSerialDetail(string pickId, List<string> serialNos)
        {

            var crudRepository = unity.Resolve<CrudRepositoryBase>();

            var curConfigWhCnfig = unity.Resolve<WHConfigQueryDTO>();
            try
            {
                //检查并插入发运序列表
                var shipPickDetail = crudRepository.GetByID<SCM.WMS7.Model.Models.shipping_pick_detail>(pickId);
                // An unknown pickId stops the method before any duplicate check or insert.
                if (shipPickDetail == null)
                    throw new BusinessException(string.Format(C.R("WebApiOutboundService_000024"), pickId));
                //检查是否重复
                var existSerialinfo = crudRepository.GetQueryableByQuery<SCM.WMS7.Model.Models.shipping_serial_detail_history>(
                 p => p.SHIPPING_ORDER_ID == shipPickDetail.SHIPPING_ORDER_ID && serialNos.Contains(p.SERIAL_NO)).ToList();

                // All serials already on this shipping order are reported together in one
                // exception, with duplicates removed, and nothing is inserted.
                if (existSerialinfo != null && existSerialinfo.Count > 0)
                {
                    var sbr = existSerialinfo.Select(q => q.SERIAL_NO).Distinct().ToList();
                    throw new BusinessException(string.Format(C.R("WebApiOutboundService_000025"), shipPickDetail.SHIPPING_ORDER_ID, String.Join(", ", sbr)));
                }

                //发运序列信息
                var insertShippingSerialList = new List<SCM.WMS7.Model.Models.shipping_serial_detail_history>();

                for (int i = 0; i < serialNos.Count; i++)
                {

                    // Each row starts as a fresh mapping of the pick detail, so the fields
                    // assigned after it override whatever the mapping copied.
                    var model = WmsAutoMapper.Mapper.Map<SCM.WMS7.Model.Models.shipping_pick_detail, SCM.WMS7.Model.Models.shipping_serial_detail_history>(shipPickDetail, new SCM.WMS7.Model.Models.shipping_serial_detail_history());
                    model.WH_ID = CommonMethod.GetWhGid(unity);
                    model.SERIAL_NO = serialNos[i];
                    model.IS_EDI_SYNC_FLG = "N";
                    model.SHIPPING_ORDER_ID = shipPickDetail.SHIPPING_ORDER_ID;
                    // Format N gives 32 hex digits without hyphens, giving each serial row its own
                    // GUID.
                    model.SERIAL_GUID = Guid.NewGuid().ToString("N");

                    model.SHIPPING_SERIAL_STATUS = 10;

                    AutoFillModelData(model);

                    insertShippingSerialList.Add(model);
                }
                // All rows go in one batch insert, and the unit-of-work commit that follows makes
                // them persistent together.
                crudRepository.BatchInsert(insertShippingSerialList.ToArray());
                _unitofWork.Commit(true);
            }
            catch (Exception e)
            {
                // Every failure, including the business exceptions thrown above, is rethrown as a
                // new BusinessException with only the message, so the original exception type and
                // stack trace are not passed on.
                throw new BusinessException(e.Message);
            }
        }
    }
}
