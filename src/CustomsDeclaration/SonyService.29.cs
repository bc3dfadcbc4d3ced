/*
 * Provides repository-backed helpers for recording serial numbers against inventory transfers,
 * looking up SKU, pick-detail and inventory rows, and paging the shipping pick view, with results
 * mapped to DTOs through the AutoMapper helpers. SaveInvTransferSerial checks an incoming batch
 * against saved serials and pick-detail quantities, assigns each item a pick line, numbers the
 * rows and commits them in one batch. SaveInvSerial inserts or updates a single inv_serial row and
 * commits at once. Most single-row lookups return the first match or null. GetSkuInfoBySkuids
 * attaches shipping-type serial rules to serial-tracked SKUs.
 */
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.Framework.Common.EntityMapper;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.Attributes;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.Contract.Log;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Command;
using SCM.WMS7.DTO.Customization.Sony;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SonyService : BaseService, ISonyService, ICustomizedImport
    {
        /// <summary>
        /// Maps every serial_rule_inv_transfer_type row whose RULE_ID equals the given rule id.
        /// </summary>
        public List<SerialRuleInventoryTransferTypeQueryDTO> GetSerialRuleInventoryTransferTypeQueryDTOList(string SerialRuleId)
        {
            return AutoMapperTool.Map<List<serial_rule_inv_transfer_type>, List<SerialRuleInventoryTransferTypeQueryDTO>>(_repo.GetByQuery<serial_rule_inv_transfer_type>(x => x.RULE_ID == SerialRuleId, true), new List<SerialRuleInventoryTransferTypeQueryDTO>());
        }

        public InvTransferQueryDTO GetInvTransferQueryDTO(string TransferId)
        {
            return AutoMapperTool.Map<inv_transfer, InvTransferQueryDTO>(_repo.Get<inv_transfer>(x => x.TRANSFER_ID == TransferId), new InvTransferQueryDTO());
        }

        /// <summary>
        /// The whole batch is treated as one transfer, owner and SKU, all read from the first item.
        /// Items whose ORDER_LINE_ID is 0 are spread over the pick-detail lines before everything
        /// is inserted and committed together.
        /// </summary>
        public bool SaveInvTransferSerial(List<InventoryTransferSerialQueryDTO> invTransferSerialDTOList)
        {
            // An empty list, or a null first element, stops here with a BusinessException.
            if (invTransferSerialDTOList.FirstOrDefault() == null)
                throw new BusinessException("没有需要处理的序列号数据");
            var TransferId = invTransferSerialDTOList.FirstOrDefault().TRANSFER_ID;
            var OwnerId = invTransferSerialDTOList.FirstOrDefault().OWNER_ID;
            var SkuId = invTransferSerialDTOList.FirstOrDefault().SKU_ID;
            var SerialNoList = invTransferSerialDTOList.Select(x => x.SERIAL_NO).ToList();

            // This loads every saved serial on the transfer, for all SKUs. It feeds the line
            // numbering, the duplicate check and the quantity checks below.
            var transferSerials = _repo.GetByQuery<inventory_transfer_serial>(x => x.TRANSFER_ID == TransferId, true);
            // New LINE_IDs continue after the highest existing one. If the largest saved LINE_ID
            // is 7, the first new row gets 8. With no saved rows, numbering starts at 1.
            Decimal lineId = transferSerials.Count > 0 ? transferSerials.Max(m => m.LINE_ID) : 0;
            lineId = lineId + 1;

            // A serial counts as a duplicate only when the same serial already exists under the
            // same SKU on this transfer. The same serial under another SKU is accepted.
            if (transferSerials.Any(n => SerialNoList.Contains(n.SERIAL_NO) && n.SKU_ID == SkuId))
            {
                var repeatSn = string.Join(",", transferSerials.Where(n => SerialNoList.Contains(n.SERIAL_NO) && n.SKU_ID == SkuId).Select(n => n.SERIAL_NO));
                throw new BusinessException("货主[" + OwnerId + "],货品[" + SkuId + "],序列号" + repeatSn + ",已经存在");
            }
            var invTransferPickDetailList = _repo.GetByQuery<inv_transfer_pick_detail>(n => n.TRANSFER_ID == TransferId && n.SKU_ID == SkuId, true);


            decimal snCout = invTransferSerialDTOList.Count;

            // Remaining capacity is the summed TRANSFER_QTY of the SKU's pick lines minus the
            // serials already saved for that SKU. For example, pick quantities 5 and 3 with 6
            // saved leave 2, so a batch of 3 is rejected. With no pick lines the sum is 0, so any
            // batch is rejected.
            decimal? SnTransQty = invTransferPickDetailList.Sum(n => n.TRANSFER_QTY) - transferSerials.Where(n => n.SKU_ID == SkuId).Count();
            if (snCout > SnTransQty)
                throw new BusinessException("货主[" + OwnerId + "],货品[" + SkuId + "],序列号数量超出转移数量");

            decimal orderLineNum = 0;
            // Pick lines are filled in the order the query returns them.
            foreach (var pickDetail in invTransferPickDetailList)
            {
                var pickDetailQty = pickDetail.TRANSFER_QTY ?? 0;
                // Free slots on a line are its TRANSFER_QTY, with null counted as 0, minus the
                // saved serials whose ORDER_LINE_ID equals that line's LINE_ID.
                orderLineNum = pickDetailQty - transferSerials.Where(n => n.TRANSFER_ID == pickDetail.TRANSFER_ID && n.ORDER_LINE_ID == pickDetail.LINE_ID).Count();
                if (orderLineNum != 0)
                {
                    var invTransferSerialList = invTransferSerialDTOList.Where(n => n.ORDER_LINE_ID == 0).Take(Convert.ToInt32(orderLineNum)).ToList();
                    if (invTransferSerialList != null && invTransferSerialList.Count > 0)
                    {
                        invTransferSerialList.ForEach(n =>
                        {
                            n.ORDER_LINE_ID = pickDetail.LINE_ID;
                        });

                    }

                    // The loop stops as soon as no item is left with ORDER_LINE_ID 0.
                    if (!invTransferSerialDTOList.Any(n => n.ORDER_LINE_ID == 0))
                        break;
                }
            }



            try
            {
                List<inventory_transfer_serial> invTransferSerial = new List<inventory_transfer_serial>();
                // The DTOs, including their assigned ORDER_LINE_IDs, become entities. Each one
                // then gets audit data and a consecutive LINE_ID.
                AutoMapperTool.Map(invTransferSerialDTOList, invTransferSerial);
                foreach (var item in invTransferSerial)
                {
                    AutoFillModelData(item); item.LINE_ID = lineId; lineId += 1;
                }
                // Nothing is persisted until this commit, so a failure leaves no partial batch
                // from this call.
                _repo.BatchInsert(invTransferSerial.ToArray());
                _unitofWork.Commit(true);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return true;
        }

        /// <summary>
        /// Looks up the serial by serial number, SKU and owner. A new row is created from the DTO
        /// when none exists. An existing row only has its SKU_PROPERTY replaced, so Loc and the
        /// DTO's other values are ignored in that case.
        /// </summary>
        public void SaveInvSerial(InventoryTransferSerialQueryDTO inventoryTransferSerialQueryDTO, string SkuProperty, string Loc)
        {
            int lineNum = 1;
            var invSerial = _repo.Get<inv_serial>(x => x.SERIAL_NO == inventoryTransferSerialQueryDTO.SERIAL_NO && x.SKU_ID == inventoryTransferSerialQueryDTO.SKU_ID && x.OWNER_ID == inventoryTransferSerialQueryDTO.OWNER_ID);
            if (invSerial == null)
            {
                invSerial = new inv_serial();
                invSerial.SERIAL_GUID = Guid.NewGuid().ToString();
                // New rows are marked as coming from an adjustment, with status 10. The transfer
                // id is stored as RECEIPT_ID.
                invSerial.SERIAL_FROM = "Adjustment";
                invSerial.SERIAL_NO = inventoryTransferSerialQueryDTO.SERIAL_NO;
                invSerial.SERIAL_STATUS = 10;
                invSerial.RECEIPT_ID = inventoryTransferSerialQueryDTO.TRANSFER_ID;
                invSerial.SKU_ID = inventoryTransferSerialQueryDTO.SKU_ID;
                invSerial.OWNER_ID = inventoryTransferSerialQueryDTO.OWNER_ID;
                // lineNum is never changed, so every new row gets RECEIPT_LINE_ID 1.
                invSerial.RECEIPT_LINE_ID = lineNum;
                invSerial.SKU_PROPERTY = SkuProperty;
                invSerial.LOC = Loc;
                invSerial.CASE_ID = inventoryTransferSerialQueryDTO.CASE_ID;
                invSerial.LPN_ID = inventoryTransferSerialQueryDTO.LPN_ID;
                invSerial.LOT = inventoryTransferSerialQueryDTO.LOT;
                invSerial.CARTON_NUMBER = inventoryTransferSerialQueryDTO.CARTON_NUMBER;
                invSerial.EXTERNAL_LOT = inventoryTransferSerialQueryDTO.EXTERNAL_LOT;
                invSerial.VENDOR_ID = inventoryTransferSerialQueryDTO.VENDOR_ID;
                invSerial.PRODUCE_DATE = inventoryTransferSerialQueryDTO.PRODUCE_DATE;
                invSerial.EXPIRE_DATE = inventoryTransferSerialQueryDTO.EXPIRE_DATE;
                invSerial.KEY_LOT = inventoryTransferSerialQueryDTO.KEY_LOT;
                AutoFillModelData(invSerial);
                _repo.Insert(invSerial);
            }
            else
            {
                invSerial.SKU_PROPERTY = SkuProperty;
                _repo.Update(invSerial);
            }

            // Each call commits on its own, so saving several serials this way means one commit
            // per serial.
            _unitofWork.Commit(true);

        }

        /// <summary>
        /// Returns true when at least one of the given serial numbers is already recorded for this
        /// transfer and SKU.
        /// </summary>
        public bool CheckTransferSerialRuleIdsIsExist(string TransferId, string SkuId, List<string> SerialNos)
        {
            if (_repo.GetByQuery<inventory_transfer_serial>(x => x.TRANSFER_ID == TransferId && x.SKU_ID == SkuId && SerialNos.Contains(x.SERIAL_NO), true).Any())
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Only the first matching pick line is mapped, and any others are ignored. Returns null
        /// when the SKU has no pick lines on the transfer.
        /// </summary>
        public InvTransferPickDetailQueryDTO GetInvTransferPickDetailQueryDTO(string TransferId, string SkuId)
        {
            var list = _repo.GetByQuery<inv_transfer_pick_detail>(x => x.TRANSFER_ID == TransferId && x.SKU_ID == SkuId, true);
            if (list.Any())
            {
                return AutoMapperTool.Map<inv_transfer_pick_detail, InvTransferPickDetailQueryDTO>(list.FirstOrDefault(), new InvTransferPickDetailQueryDTO());
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the first sku row for the owner and SKU id, or null when there is none.
        /// </summary>
        public SkuQueryDTO GetSkuQueryDTO(string OwnerId, string SkuId)
        {
            var list = _repo.GetByQuery<sku>(x => x.OWNER_ID == OwnerId && x.SKU_ID == SkuId, true);

            if (list.Any())
            {
                SkuQueryDTO skuQueryDTO = new SkuQueryDTO();
                return AutoMapperTool.Map<sku, SkuQueryDTO>(list.FirstOrDefault(), skuQueryDTO);
            }
            else
            {
                return null;
            }
        }
        /// <summary>
        /// No ordering is applied, so which inventory row comes back depends on the order the query
        /// returns rows in. Returns null when there is none.
        /// </summary>
        public InvLotLocLpnCaseQueryDTO GetInvLotLocLpnCaseQueryDTO(string OwnerId, string SkuId)
        {
            var list = _repo.GetByQuery<inv_lot_loc_lpn_case>(x => x.OWNER_ID == OwnerId && x.SKU_ID == SkuId, true);

            if (list.Any())
            {
                InvLotLocLpnCaseQueryDTO invLotLocLpnCaseQueryDTO = new InvLotLocLpnCaseQueryDTO();
                return AutoMapperTool.Map<inv_lot_loc_lpn_case, InvLotLocLpnCaseQueryDTO>(list.FirstOrDefault(), invLotLocLpnCaseQueryDTO);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Filters by transfer and serial number only, so matching serials under any SKU are
        /// returned.
        /// </summary>
        public List<InventoryTransferSerialQueryDTO> GetInventoryTransferSerialQueryDTOList(string TransferId, List<string> SerialIds)
        {
            return AutoMapperTool.Map<List<inventory_transfer_serial>, List<InventoryTransferSerialQueryDTO>>(_repo.GetByQuery<inventory_transfer_serial>(x => x.TRANSFER_ID == TransferId && SerialIds.Contains(x.SERIAL_NO), true), new List<InventoryTransferSerialQueryDTO>());
        }

        /// <summary>
        /// 根据货品id以及ownerid取货品信息
        /// </summary>
        /// <returns></returns>
        public List<SonySkuDataQuery> GetSkuInfoBySkuids(string ownerid,List<string> skuids)
        {
            // Only active SKUs from the view are loaded. The owner filter is applied in memory
            // afterwards.
            var skuinfo = _repo.GetByQuery<v_sku_list>(s => skuids.Contains(s.SKU_ID) && s.IS_ACTIVE == "Y",true);

            // With a null or empty owner id, rows from all owners are kept, so one SKU id can
            // appear more than once.
            if (!string.IsNullOrEmpty(ownerid))
            {
               skuinfo= skuinfo.Where(w => w.OWNER_ID == ownerid).ToList();

            }

            // Returns null rather than an empty list when nothing matches.
            if (skuinfo.Count > 0)
            {
                List<SonySkuDataQuery> skuQueryDTOSonyList = new List<SonySkuDataQuery>();

                foreach (var item in skuinfo)
                {
                    SonySkuDataQuery skuDTO = new SonySkuDataQuery();
                    WmsAutoMapper.Mapper.Map(item, skuDTO);

                    //补充e2sn规则
                    skuDTO.skuSerialRule = new SkuSerialRule();
                    // Shipping-type rules are loaded only for serial-tracked SKUs that have a rule
                    // id. Other SKUs keep an empty SkuSerialRule.
                    if (skuDTO.IS_SERIAL == "Y"&&!(string.IsNullOrEmpty(item.SERIAL_RULE_ID)))
                    {
                        var serialRuleIds = item.SERIAL_RULE_ID;
                        // This runs one query per qualifying SKU.
                        var serialRuleShippingTypes = _repo.GetByQuery<serial_rule_shipping_type>(n => n.RULE_ID.Equals(serialRuleIds), true);
                        var serialRuleShippingTypeDTOs = new List<SerialRuleShippingTypeQueryDTO>();
                        WmsAutoMapper.Mapper.Map(serialRuleShippingTypes, serialRuleShippingTypeDTOs);
                        skuDTO.skuSerialRule.serialRuleShippingType = serialRuleShippingTypeDTOs;
                    }





                    skuQueryDTOSonyList.Add(skuDTO);

                }


                return skuQueryDTOSonyList;
            }
            else
        return null;
        }

        /// <summary>
        /// 获取拣货数据
        /// </summary>
        /// <param name="queryparameters"></param>
        /// <returns></returns>
        public List<SonyPickDataQuery> GetShippingPickDetailListByQuery(SearchParameters queryparameters)
        {
            // 如果排序为空，则去取默认排序字段
            if (string.IsNullOrEmpty(queryparameters.PageInfo.SortField))
            {
                // The default sort field comes from setting SYS-10051 and is written into the
                // caller's parameters. It is used only when no sort field was supplied.
                var orderSetting = CacheMethod.GetSetting("SYS-10051", null,_unity);
                if (orderSetting != null && !string.IsNullOrEmpty(orderSetting.VALUE))
                {
                    queryparameters.PageInfo.SortField = orderSetting.VALUE;
                }
            }

            //BizMercy 业务权限控制的字典【拣货主页】
            StringBuilder sbSqlText = CommonMethod.FilterDataByUserIdentity<v_shipping_pick_list, v_shipping_pick_list>(queryparameters, MercyType.ShippingExec, "RF");

            // The user-scope filter built above is passed as extra SQL text to the paged query, so
            // it narrows the view rows before paging.
            List<v_shipping_pick_list> v_shipping_pick_lists = _repo.GetByPage<v_shipping_pick_list>(queryparameters, sbSqlText.ToString()).ToList();

            return WmsAutoMapper.Mapper.Map<List<v_shipping_pick_list>, List<SonyPickDataQuery>>(v_shipping_pick_lists);
        }
    }
}
