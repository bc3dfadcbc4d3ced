/*
 * Bulk-updates lot attributes from import rows keyed by SKU and SNR code, and suggests putaway
 * locations. BatchReceivingLotAttributeBySku loads SKUs, inventory, lot attributes, inbound
 * transactions and receipt history up front. It then handles each row against those in-memory
 * lists, commits each success on its own, and returns the failed rows. GetPutLocs removes
 * locations listed in a system setting and prefers the last used location when it qualifies.
 * Otherwise it hands the SKU's inventory to GetLocOrderByLogical, which orders locations by
 * PT_LOGICAL_LOC or falls back to STAGE.
 */
using MySqlConnector;
using Quantum.Framework;
using Quantum.Framework.WebApp;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Customization.Brirario;
using SCM.WMS7.DTO.Customization.DORRIRIA;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Inbound.Common;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService.Inbound;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 产品服务类.
    /// </summary>
    public partial class BrirarioService : IBrirarioService
    {
        /// <summary>
        /// 批量更新混合属性信息(按SKU),VIB管控SKU+批次属性.
        /// </summary>
        /// <param name="lotAttributeSkuImportDTOs">导入指示.</param>
        public List<object> BatchReceivingLotAttributeBySku(List<LotAttributeSkuImportDTO> lotAttributeSkuImportDTOs)
        {
            InboundInfoService inboundInfo = _unity.Resolve<InboundInfoService>();

            List<SyncResult> syncResult = new List<SyncResult>();

            InboundCommonMethod _incommonmethod = _unity.Resolve<InboundCommonMethod>();

            List<string> skuIds = lotAttributeSkuImportDTOs.Select(n => n.SKU_ID).ToList();
            // SKU IDs and SNR codes are filtered separately, so the inventory query can return
            // SKU/SNR pairs that no row asked for; the per-row filter below keeps only the row's
            // own pair.
            List<string> lotAttr01s = lotAttributeSkuImportDTOs.Select(n => n.LOT_ATTR01).Distinct().ToList();
            List<sku> skuList = _repo.GetByQuery<sku>(s => skuIds.Contains(s.SKU_ID));

            List<vinv_lot_loc_lpn_case> inventories = _repo.GetByQuery<vinv_lot_loc_lpn_case>(s => skuIds.Contains(s.SKU_ID) && lotAttr01s.Contains(s.LOT_ATTR01));
            List<string> lots = inventories.Select(n => n.LOT).Distinct().ToList();
            List<lot_attribute> lotAttributes = _repo.GetByQuery<lot_attribute>(n => lots.Contains(n.LOT)).ToList();
            List<string> receiptIds = inventories.Select(n => n.RECEIPT_ID).Distinct().ToList();
            // The prefetch is limited to inbound, OK, ReceiptAdd transactions on the loaded
            // receipts and lots. The per-row filter later narrows these by one receipt and one
            // lot.
            List<inv_trans> invtransList = _repo.GetByQuery<inv_trans>(s => s.TRANS_TYPE == TransType.IN && s.SOURCE_TRANS_TYPE == "ReceiptAdd" && s.STATUS == "OK" && receiptIds.Contains(s.RECEIPT_ID) && lots.Contains(s.FROM_LOT));
            List<receipt_detail_history> receiptDetailHistories = _repo.GetByQuery<receipt_detail_history>(s => receiptIds.Contains(s.RECEIPT_ID) && skuIds.Contains(s.SKU_ID) && lotAttr01s.Contains(s.LOT_ATTR01));
            List<object> err = new List<object>();
            // Each row is isolated: a failure discards pending changes and records the row in the
            // returned list, and the loop moves on. Each successful row is committed before the
            // next row starts, so Reset here only drops the failing row's changes.
            lotAttributeSkuImportDTOs.ForEach(data =>
            {
                try
                {
                    // A null result is allowed here and is rejected by CheckProjectRequiredExist
                    // along with empty keys.
                    sku skuModel = skuList.FirstOrDefault(n => n.SKU_ID == data.SKU_ID);

                    CheckProjectRequiredExist(data, skuModel);

                    // When the same SKU and SNR sit in several inventory records, the one with the
                    // latest RECEIPT_DATE wins. For receipts dated the 1st and the 5th, only the
                    // 5th's lot and receipt are updated.
                    vinv_lot_loc_lpn_case inventory = inventories.Where(s => s.SKU_ID == data.SKU_ID && s.LOT_ATTR01 == data.LOT_ATTR01).OrderByDescending(a => a.RECEIPT_DATE).FirstOrDefault();
                    if (inventory == null)
                    {
                        throw new Exception(C.R($"VIB产品型号:{ data.SKU_ID },SNR码:{ data.LOT_ATTR01 },库存不存在"));
                    }
                    // The receipt detail must come from the same receipt as the chosen inventory
                    // record, so attributes are never written to a different receipt's history.
                    receipt_detail_history detailHistory = receiptDetailHistories.FirstOrDefault(s => s.SKU_ID == data.SKU_ID && s.LOT_ATTR01 == data.LOT_ATTR01 && s.RECEIPT_ID == inventory.RECEIPT_ID);
                    if (detailHistory == null)
                        throw new BusinessException(C.R($"{data.SKU_ID}未获取收货明细数据"));


                    List<inv_trans> invTransModelList = invtransList.Where(s => s.TRANS_TYPE == TransType.IN && s.SOURCE_TRANS_TYPE == "ReceiptAdd" && s.STATUS == "OK" && s.RECEIPT_ID == detailHistory.RECEIPT_ID && s.FROM_LOT == inventory.LOT).ToList();
                    foreach (var d in invTransModelList)
                    {
                        CommonMethod.MapData<LotAttributeSkuImportDTO, inv_trans>(data, d, null, "", false, false, true, false);
                        d.UPDATED_BY = this.LoginUser.UserID;
                        d.UPDATED_DATE = DateTime.Now;
                    }

                    // Every lot_attribute record of the chosen lot is updated, whatever its other
                    // fields.
                    List<lot_attribute> lotAttControls = lotAttributes.Where(n => n.LOT == inventory.LOT).ToList();
                    foreach (var g in lotAttControls)
                    {
                        CommonMethod.MapData<LotAttributeSkuImportDTO, lot_attribute>(data, g, null, "", false, false, true, false);
                        g.UPDATED_BY = this.LoginUser.UserID;
                        g.UPDATED_DATE = DateTime.Now;
                    }

                    // This matches history by lot and receipt only, not by SKU or SNR, so every
                    // detail line of that lot in that receipt gets the row's values.
                    List<receipt_detail_history> receiptDetailHistoryModelList = receiptDetailHistories.Where(n => n.LOT == inventory.LOT && n.RECEIPT_ID == detailHistory.RECEIPT_ID).ToList();
                    foreach (var j in receiptDetailHistoryModelList)
                    {
                        CommonMethod.MapData<LotAttributeSkuImportDTO, receipt_detail_history>(data, j, null, "", false, false, true, false);
                        j.UPDATED_BY = this.LoginUser.UserID;
                        j.UPDATED_DATE = DateTime.Now;
                    }
                    // Writes an operation record against the receipt, with the lot number
                    // formatted into the message, before the row is committed.
                    _incommonmethod.ReceiptOperation(
                      detailHistory.RECEIPT_ID,
                      C.R("BaseInfoService_000302"),
                      C.R("InboundInfoService_000245"),
                      C.R(String.Format(C.R("InboundInfoService_000246"), inventory.LOT)),
                     _unity, this._unitofWork, null);
                    // This ResetCommit-then-Commit pair is also used for the final commit after
                    // the loop.
                    _unitOfWorkWrap.ResetCommit();
                    _unitOfWorkWrap.Commit();
                }
                catch (Exception ex)
                {
                    _unitOfWorkWrap.Reset();
                    // Each entry is an anonymous object holding the original row and the exception
                    // message prefixed with the SKU ID. The caller gets these as the returned
                    // list.
                    err.Add(new { DATA = data, Error = C.R(data.SKU_ID + "出错信息：" + ex.Message) });
                }
            });
            // Final commit for anything still pending. If it throws, all pending changes are
            // discarded and the exception is passed on to the caller.
            try
            {
                _unitOfWorkWrap.ResetCommit();
                _unitOfWorkWrap.Commit();
            }
            catch (Exception)
            {
                _unitOfWorkWrap.Reset();
                throw;
            }
            return err;
        }

        /// <summary>
        /// The checks run in a fixed order, and the first failure aborts the row. An empty SKU_ID
        /// fails first; an SKU_ID missing from the loaded SKUs fails second; an empty LOT_ATTR01
        /// fails last.
        /// </summary>
        private void CheckProjectRequiredExist(LotAttributeSkuImportDTO data, sku skuModel)
        {
            if (string.IsNullOrEmpty(data.SKU_ID))
            {
                throw new Exception(C.R(data.SKU_ID + "VIB产品型号必填"));
            }
            if (skuModel == null)
            {
                throw new Exception(C.R(data.SKU_ID + "VIB产品型号不存在"));
            }
            if (string.IsNullOrEmpty(data.LOT_ATTR01))
            {
                throw new Exception(C.R(data.LOT_ATTR01 + "SNR码必填"));
            }
        }


        /// <summary>
        /// 获取推荐上架库位
        /// </summary>
        /// <param name="skuid">SKU</param>
        /// <param name="Lastloc">上次使用过的库位id</param>
        /// <returns></returns>
        public List<string> GetPutLocs(string skuid, string Lastloc)
        {
            string defaultValue = CacheSysSetting.GetSettingValue(_unity, "SYS-Brirario-10001", null, false);
            // The setting is a comma-separated list of excluded locations. If the setting is
            // absent, the list is empty and no location is excluded.
            List<string> rejectLocs = defaultValue?.Split(",", StringSplitOptions.RemoveEmptyEntries).ToList() ?? new List<string>();

            // The query is deferred and can run up to three times: once for Any, once for the
            // Lastloc lookup, and once when the final list is loaded.
            IQueryable<vinventory> query = _repo.GetQueryableByQuery<vinventory>(x => x.SKU_ID == skuid && !rejectLocs.Contains(x.LOC), false);
            // Lastloc is only considered when it is given and not excluded. It is returned when
            // the SKU has no stock elsewhere, or when the SKU already has stock at Lastloc.
            if (!string.IsNullOrEmpty(Lastloc) && !rejectLocs.Contains(Lastloc))
            {
                if (!query.Any())
                {
                    return new List<string>() { Lastloc };
                }
                // This loads all of the SKU's inventory rows at Lastloc into memory just to test
                // whether any exist.
                if (query.Where(x => x.LOC == Lastloc).ToList().Any())
                {
                    return new List<string>() { Lastloc };
                }
            }

            // This is reached when Lastloc is empty or excluded, or when the SKU has stock but
            // none at Lastloc.
            return GetLocOrderByLogical(query.ToList());
        }



        /// <summary>
        /// 按逻辑排序库位
        /// </summary>
        /// <param name="inventorys"></param>
        /// <returns></returns>
        public List<string> GetLocOrderByLogical(List<vinventory> inventorys)
        {
            if (inventorys.Any())
            {
                // Duplicate locations are removed. A location with no matching location record
                // drops out of the result.
                var locs = inventorys.Select(x => x.LOC).Distinct().ToList();
                // Locations come back in ascending PT_LOGICAL_LOC order, so the first entry is the
                // first along the putaway path.
                return _repo.GetQueryableByQuery<location>(x => locs.Contains(x.LOC), false).OrderBy(x => x.PT_LOGICAL_LOC).Select(x => x.LOC).ToList();

            }

            // With no inventory, the only suggestion is STAGE. GetPutLocs reaches this when the
            // SKU has no stock outside excluded locations and Lastloc was not usable.
            return new List<string>() { "STAGE" };
        }
    }
}
