/*
 * Builds pick and shipping views for warehouse orders and drives a serial-scan workflow. Wave pick
 * lines are grouped into per-item summaries, enriched with lot attributes and SKU custom fields,
 * and sorted by a system setting. BOM component picks for an order are summed per component SKU
 * and set against sowing history. For scanning, SetProcessData must be called first: it stores the
 * order context in fields and clears earlier results. ProcessSerial then hands the scan to a
 * resolved SerialService, copies its results into fields that the read-only properties expose,
 * reloads pick details and runs the BOM step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Quantum.Framework;
using Quantum.Framework.Infrastructure;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using RoleManageDTO = SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService; 
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SonyService : BaseService, ISonyService, ICustomizedImport
    {
        #region 拣选备货接口

        /// <summary>
        /// 获取波次拣货单按商品分组数据
        /// </summary>
        /// <param name="fromLoc">从哪个库位拿货</param>
        /// <param name="groupFields">分组字段</param>
        /// <param name="LocUsageScs">可拣选库位类型</param>
        /// <param name="isBomPick">BomPick</param>
        public List<WavePickDetailSumQueryDTO> GetWavePickSumDatas(string waveId, string fromLoc, string ownerID, string skuID, string customerid, string isshipping = "N", List<string> groupFields = null, List<string> LocUsageScs = null, string isBomPick = "N")
        {
            List<WavePickDetailSumQueryDTO> retData = new List<WavePickDetailSumQueryDTO>();
            // Loads the wave's pick lines filtered by owner, source location, SKU and customer;
            // every later step works on this list.
            var pickDetails = GetPickDetailInfos(waveId, ownerID, fromLoc, skuID, customerid, isshipping, true, isBomPick);

            if (null != LocUsageScs && LocUsageScs.Count > 0)
            {
                // Looks up the locations whose usage code is in the requested set. If no location
                // matches, the filter below is skipped and all pick lines are kept rather than
                // none.
                var locids = _repo.GetByQuery<location>(q => LocUsageScs.Contains(q.LOC_USAGE_SC), true, false).Select(s => s.LOC).Distinct().ToList();
                if (null != locids && locids.Count > 0)
                {
                    pickDetails = pickDetails.Where(s => locids.Contains(s.LOC)).ToList();
                }
            }

            if (pickDetails.Count > 0)
            {
                if (null != groupFields && groupFields.Count > 0)
                {
                    // Candidate key fields. Those the caller did not name in groupFields become
                    // gfs, so groupFields {"SKU_ID","LOC"} leaves the other ten in gfs; the five
                    // quantity fields and PICK_ID are handed over as separate lists.
                    List<string> rfs = new List<string>() { "OWNER_ID", "SKU_OWNER_ID", "SKU_ID", "SKU_NAME", "LOC", "UOM_ID", "PACK_ID", "PACK_QTY", "LOT", "KEY_LOT", "LPN_ID", "CASE_ID" };
                    List<string> gfs = rfs.Except(groupFields).ToList();
                    DynamicMultiGroup<ShippingPickDetailQueryDTO, WavePickDetailSumQueryDTO> group = new DynamicMultiGroup<ShippingPickDetailQueryDTO, WavePickDetailSumQueryDTO>(
                        groupFields, gfs,
                        new List<string>() { "STOCKUP_QTY", "ALLOCATED_QTY", "PICKED_QTY", "SHIPPED_QTY", "REVIEWED_QTY" },
                        new List<string>() { "PICK_ID" });
                    retData = group.GroupTo(pickDetails);
                }
                else
                {
                    // Without caller fields, rows merge only when every key field matches,
                    // WAVE_LINE_ID included. Quantities are summed and pick IDs joined with
                    // commas, so picks P1 and P2 give "P1,P2".
                    retData = pickDetails.GroupBy(p => new
                    {
                        WAVE_LINE_ID = p.WAVE_LINE_ID,
                        SKU_OWNER_ID = p.SKU_OWNER_ID,
                        OWNER_ID = p.OWNER_ID,
                        SKU_ID = p.SKU_ID,
                        SKU_NAME = p.SKU_NAME,
                        LOC = p.LOC,
                        UOM_ID = p.UOM_ID,
                        PACK_ID = p.PACK_ID,
                        PACK_QTY = p.PACK_QTY,
                        LOT = p.LOT,
                        KEY_LOT = p.KEY_LOT,
                        LPN_ID = p.LPN_ID,
                        CASE_ID = p.CASE_ID,
                    })
                    .Select(g => new WavePickDetailSumQueryDTO()
                    {
                        WAVE_ID = waveId,
                        WAVE_LINE_ID = g.Key.WAVE_LINE_ID,
                        SKU_OWNER_ID = g.Key.SKU_OWNER_ID,
                        OWNER_ID = g.Key.OWNER_ID,
                        SKU_ID = g.Key.SKU_ID,
                        SKU_NAME = g.Key.SKU_NAME,
                        LOC = g.Key.LOC,
                        UOM_ID = g.Key.UOM_ID,
                        PACK_ID = g.Key.PACK_ID,
                        PACK_QTY = g.Key.PACK_QTY,
                        LOT = g.Key.LOT,
                        KEY_LOT = g.Key.KEY_LOT,
                        LPN_ID = g.Key.LPN_ID,
                        CASE_ID = g.Key.CASE_ID,
                        STOCKUP_QTY = g.Sum(s => s.STOCKUP_QTY),
                        ALLOCATED_QTY = g.Sum(s => s.ALLOCATED_QTY),
                        PICKED_QTY = g.Sum(s => s.PICKED_QTY),
                        SHIPPED_QTY = g.Sum(s => s.SHIPPED_QTY),
                        REVIEWED_QTY = g.Sum(s => s.REVIEWED_QTY),
                        PICK_ID = string.Join(',', g.Select(s => s.PICK_ID).ToArray())
                    }).ToList();
                }

                //批属性
                var lotIds = retData.Select(n => n.LOT).ToArray();
                // Lot and SKU ids are collected so that lot attributes and SKU custom fields load
                // in two batched queries instead of one query per summary row.
                var skuIds = retData.Select(n => n.SKU_ID).ToArray();
                var lotAttrs = _repo.GetByQuery<lot_attribute>(n => lotIds.Contains(n.LOT), true, false);
                var skuUdfs = _repo.GetByQuery<sku_udf>(n => skuIds.Contains(n.SKU_ID), true, false);
                foreach (var p in retData)
                {
                    var info = lotAttrs.FirstOrDefault(n => n.LOT == p.LOT);
                    if (null != info)
                    {
                        // LOT_ATTRIBUTE stays null when the lot has no attribute record.
                        p.LOT_ATTRIBUTE = WmsAutoMapper.Mapper.Map<lot_attribute, LotAttributeQueryDTO>(info);
                    }

                    // SKU custom fields are matched on the SKU owner as well as the SKU id; the
                    // first match wins.
                    var info1 = skuUdfs.FirstOrDefault(n => n.OWNER_ID == p.SKU_OWNER_ID && n.SKU_ID == p.SKU_ID);
                    if (null != info1)
                    {
                        p.SKU_UDF = WmsAutoMapper.Mapper.Map<sku_udf, SkuUdfQueryDTO>(info1);
                    }
                }

                //describe
                CommonMethod.SetConvertDescription(retData.Select(p => p.LOT_ATTRIBUTE).ToList(), _unity, null, new Dictionary<string, string>()
                {
                    { "SKU_PROPERTY","SKU_PROPERTY_DESCR" }
                });
            }

            // Sorting runs even when the list is empty, using the configured or default sort
            // fields.
            return CommonMethod.OrderByType(retData, GetPickSortSetting());
        }

        /// <summary>
        /// 获取拣选排序配置
        /// </summary>
        private List<PageInfo> GetPickSortSetting()
        {
            // Setting SYS-10051 holds the pick sort order. When it is empty, lines are sorted by
            // location alone; otherwise CommonMethod.SplitSortField parses the text into sort
            // entries.
            var config = CacheSysSetting.GetSettingValue(_unity, "SYS-10051");
            if (string.IsNullOrEmpty(config))
            {
                return new List<PageInfo>()
                {
                    new PageInfo()
                    {
                       SortField="LOC"
                    }
                };
            }

            return CommonMethod.SplitSortField(config);
        }

        /// <summary>
        /// BOM拣选信息分组
        /// </summary>
        public List<SonyPickQuery> GetBomPickInfoGroupBySku(string shippingOrderId, string bomName, string skuId)
        {
            List<SonyPickQuery> retData = new List<SonyPickQuery>();

            // The order must exist, because its SKU owner scopes the BOM lookup.
            shipping_order order = _repo.GetByID<shipping_order>(shippingOrderId);
            var ownerID = order.SKU_OWNER_ID;
            // Only main components of the named BOM under the order's SKU owner are considered.
            DefaultLambdaExpression<bom_detail> defaultQuery = new DefaultLambdaExpression<bom_detail>(n => n.OWNER_ID == ownerID && n.SKU_ID == bomName && n.IS_MAIN_CONPONENT == "Y");
            if (!string.IsNullOrEmpty(skuId))
            {
                // An optional component SKU narrows the result to that single component.
                defaultQuery.Append("COMPONENT_SKU_ID", skuId);
            }
            var conponents = _repo.GetByQuery<bom_detail>(defaultQuery.GetExpression(), true, false);
            if (conponents.Any() == false)
            {
                // A BOM with no matching components yields an empty list, and no pick queries run.
                return retData;
            }
            var skuIds = conponents.Select(n => n.COMPONENT_SKU_ID).Distinct().ToList();

            // Pick rows belong to the BOM when LOT_ATTR01 equals the BOM name and the SKU is one
            // of its components.
            var pickDetails = _repo.GetByQuery<v_shipping_pick_list>(n => n.SHIPPING_ORDER_ID == shippingOrderId && n.LOT_ATTR01 == bomName && skuIds.Contains(n.SKU_ID), true, false);
            var lineIds = pickDetails.Select(s => s.ORDER_LINE_ID).Distinct().ToList();
            // Serial history is limited to the order lines found in those pick rows. It is used
            // below to count what has already been sown.
            var sowIngHistories = _repo.GetQueryableByQuery<shipping_serial_detail_history>(n => n.SHIPPING_ORDER_ID == shippingOrderId && lineIds.Contains(n.ORDER_LINE_ID), false).ToList();

            foreach (var skuid in skuIds)
            {
                var info = pickDetails.Where(n => n.SKU_ID == skuid).ToList();
                // Every component gets a row, even one with no pick rows (all zeros). ORDER_QTY is
                // allocated plus picked, so 3 allocated and 2 picked give 5.
                var pickInfo = new SonyPickQuery()
                {
                    SHIPPING_ORDER_ID = order.SHIPPING_ORDER_ID,
                    EXTERNAL_ORDER_ID = order.EXTERNAL_ORDER_ID,
                    ALLOCATED_QTY = info.Sum(n => n.ALLOCATED_QTY),
                    PICKED_QTY = info.Sum(n => n.PICKED_QTY),
                    ORDER_QTY = info.Sum(n => n.ALLOCATED_QTY + n.PICKED_QTY),
                    SKU_ID = skuid
                };
                // Each history row adds its PACK_QTY, with 0 counted as 1 and null counted as 0.
                // Rows of 0, 5 and null give 1 + 5 + 0 = 6.
                pickInfo.SOWING_QTY = sowIngHistories.Where(n => n.SKU_ID == skuid).ToList().Sum(n => n.PACK_QTY == 0 ? 1 : n.PACK_QTY.GetValueOrDefault());
                retData.Add(pickInfo);
            }

            return retData;
        }

        /// <summary>
        /// 处理BOM扫描逻辑
        /// </summary>
        private void ProcessBom()
        {
            // Runs only for a BOM scan and only when the order has pick details. ProcessSerial
            // loads _pickDetails before calling this.
            if (!string.IsNullOrEmpty(_bomName) && _pickDetails.Any())
            {
                // Scanned serials are weighted by their pack quantity, with null counting as 0,
                // before the BOM step receives the total.
                var sumPackQty = _serialQuery.SerialList.Sum(n => n.PACK_QTY.GetValueOrDefault());
                ScanSerailProcessBom(_bomName, _skuId, _ownerId, sumPackQty, _orderId);
            }
        }
        #endregion

        #region 发货确认接口

        /// <summary>
        /// 设置处理的参数
        /// </summary>
        /// <param name="orderId">出库单ID</param>
        /// <param name="orderType">出库单类型</param>
        /// <param name="ownerId">货主ID</param>
        /// <param name="skuId">物料</param>
        /// <param name="checkType">校验类型，1 强制，2 不强制</param>
        /// <param name="bomName">bom名称</param>
        public void SetProcessData(string orderId, string orderType, string ownerId, string skuId, string checkType, string bomName = "")
        {
            // The stored context is read later by ProcessSerial and ProcessBom.
            _orderId = orderId;
            _orderType = orderType;
            _ownerId = ownerId;
            _skuId = skuId;
            _checkType = checkType;
            _bomName = bomName;
            // Clears the previous scan's results, so the properties below return null until the
            // next ProcessSerial.
            Reset();
        }

        /// <summary>
        /// 序列号
        /// </summary>
        public SerialNOQueryDTO SerialQuery
        {
            get
            {
                return _serialQuery;
            }
        }

        /// <summary>
        /// 拦截的序列号
        /// </summary>
        public List<string> InterceptSerials
        {
            // Filled from the serial service after each scan; null after SetProcessData until a
            // scan runs.
            get
            {
                return _interceptSerials;
            }
        }

        /// <summary>
        /// 没有库存的序列号
        /// </summary>
        public List<string> ExistSerials
        {
            get
            {
                return _existSerials;
            }
        }

        /// <summary>
        /// Scans and ships the serial for the order, owner, SKU and check type stored by
        /// SetProcessData, then runs the kit step for a BOM name.
        /// </summary>
        public void ProcessSerial(string serialNo, string skuProperty, string checkCode)
        {
            // A SerialService is resolved from the container on each call and given the same order
            // context stored by SetProcessData.
            var serialService = _unity.Resolve<SCM.WMS7.Service.Common.Processor.Serial.SerialService>();
            serialService.SetProcessData(_orderId, _orderType, _ownerId, _skuId, _checkType);
            serialService.Scan(serialNo, skuProperty, checkCode);
            // The scan results are copied into this service's fields so the properties expose the
            // latest scan.
            _serialQuery = serialService.SerialQuery;
            _interceptSerials = serialService.InterceptSerials;
            _existSerials = serialService.ExistSerials;
            // Pick details are reloaded after the scan so the BOM step works on the order's
            // current pick state.
            _pickDetails = GetPickDetails(_orderId);
            ProcessBom();
        }

        /// <summary>
        /// 重置数据
        /// </summary>
        private void Reset()
        {
            // All four result fields are cleared together, which keeps results from an earlier
            // order from carrying over.
            _interceptSerials = null;
            _existSerials = null;
            _serialQuery = null;
            _pickDetails = null;
        }
        #endregion

        /// <summary>
        /// Records an operation error for an order. The device type is fixed to Android, and the
        /// log entry is passed to the common logger together with the unit of work and the
        /// warehouse GID.
        /// </summary>
        public void OrderOperationErrorLog(string OPEARTION_MODULE, string OPEARTION_FUNCTION,
            string OPEARTION_INTERFACE_NAME, string OPERATION_ERROR_CONTENT, string OPERATION_NAME,
            string ORDER_ID, string OPERATION_TYPE)
        {
            operation_error_log errorlog = new operation_error_log() { OPEARTION_MODULE=OPEARTION_MODULE,OPEARTION_FUNCTION=OPEARTION_FUNCTION,OPEARTION_INTERFACE_NAME =OPEARTION_INTERFACE_NAME ,OPERATION_DEVICE_TYPE=EnumOperationDeviceType.Android.ToString(),OPERATION_ERROR_CONTENT=OPERATION_ERROR_CONTENT,OPERATION_NAME=OPERATION_NAME,OPERATION_TYPE=OPERATION_TYPE,ORDER_ID=ORDER_ID};
            CommonMethod.OrderOperationErrorLog(errorlog, _unity, _unitofWork, _whModel.WH_GID, true);
        }
    }
}
