/*
 * Builds the confirmation payload sent back for owner transfers that came from OMS, checks for
 * running wave pick work through a named lock, and rejects duplicate transfer orders based on a
 * configurable list of fields. GetOwnerTransferConfirmList loads confirmed transfers, their detail
 * rows and their status rows in a few batch queries. For each transfer it then gathers inventory
 * sums for the source and target owners, plus pick-detail history enriched with lot attributes.
 * CheckDuplicate works on the shared fields _order, _repo, _sysSetting and _unity. It replaces
 * _sysSetting, and when it finds a duplicate it overwrites _order before throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Applications;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using Quantum.Framework.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.WaveSuggestion;
using SCM.WMS7.DTO.Customization;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Edit.BillingEdits;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Sn;
using SCM.WMS7.DTO.WorkQueueModel.WorkQueueContext;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Proxy.ApiDataDTO;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Inv.BalanceBill;
using SCM.WMS7.Service.Inv.RelationAdder;
using SCM.WMS7.Service.LogManage;
using SCM.WMS7.DataAccess;
using SCM.WMS7.Model;
using SCM.WMS7.Service.InvOtransferNew;
using SCM.WMS7.Service.WaveSuggestion;
using SCM.WMS7.Service.WorkQueueContractForTest;
using SCM.WMS7.Service.InvVinv;
using SCM.WMS7.Service.ConfigSettingSevice;
using SCM.WMS7.Service.Inv.VcQueryImporter.SKURuleParser;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.CalculateNumberModel;
using SCM.WMS7.Service.IService.NoSql;
using SCM.WMS7.Service.ConcurrentLockService;
using SCM.WMS7.Service.WorkQueueContractForTest.Outbound;
using SCM.WMS7.DTO.WorkQueueModel.WorkQueueQueryModel;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.FunStatus;

namespace SCM.WMS7.Service.Inv
{
    public partial class InvOtransferService : IIInvOtransferService
    {
        /// <summary>
        /// Takes OMS transfer ids and returns one payload per transfer whose status is Confirmed
        /// and whose ORDER_FROM_SC is "FromOms". Ids that match no such row are dropped without
        /// error, so the result can be shorter than the input, and an empty input gives an empty
        /// list. Each payload carries header status, detail lines with stock figures, and pick
        /// history.
        /// </summary>
        public List<TorbezaOmsOTransferStatusArgs> GetOwnerTransferConfirmList(List<string> otransferIds)
        {
            var repo = _unity.Resolve<CrudRepositoryBase>();
            var wmsOtransferLst = repo.GetByQuery<inv_otransfer>(q => otransferIds.Contains(q.OMS_TRANSFER_ID)
            && q.OTRANSFER_STATUS_SC == InvOtransferStatus.Confirmed
            && q.ORDER_FROM_SC == "FromOms");
            // Detail and status rows for all matched transfers are fetched once here and then
            // filtered in memory per transfer, instead of being queried inside the loop.
            var wmsOtransferIds = wmsOtransferLst.Select(s => s.OTRANSFER_ID).ToList();
            var wmsOtransferDetail = repo.GetByQuery<inv_otransfer_detail>(q => wmsOtransferIds.Contains(q.OTRANSFER_ID));
            var wmsOTransferStatus = repo.GetByQuery<inv_otransfer_status>(q => wmsOtransferIds.Contains(q.ORDER_ID));
            var result = new List<TorbezaOmsOTransferStatusArgs>();
            foreach (var otransfer in wmsOtransferLst)
            {
                var ownerId = otransfer.OWNER_ID;
                var toOwnerId = otransfer.TO_OWNER_ID;
                var otransferDetailList = wmsOtransferDetail.Where(w => w.OTRANSFER_ID == otransfer.OTRANSFER_ID).ToList();
                var otransferStatusList = wmsOTransferStatus.Where(w => w.ORDER_ID == otransfer.OTRANSFER_ID).ToList();
                // Distinct source and target SKU ids are joined with "','" into one string, so {A,
                // B} becomes A','B. Source stock is looked up under the header OWNER_ID and target
                // stock under TO_OWNER_ID, which means two inventory queries per transfer.
                var skus = otransferDetailList.Select(s => s.SKU_ID).Distinct().ToArray();
                var toSkus = otransferDetailList.Select(s => s.TO_SKU_ID).Distinct().ToArray();
                var invList = CommonMethod.GetInvSumByOwnerSkuList(_unity, ownerId, string.Join("','", skus));
                var toInvList = CommonMethod.GetInvSumByOwnerSkuList(_unity, toOwnerId, string.Join("','", toSkus));
                var wmsTranstee = new TorbezaOmsOTransferStatusArgs();
                // A pre-process entry is added only when an Allocated status row exists and has a
                // begin or end execution date. Otherwise PreProcessStatusList is never assigned on
                // this payload.
                var preProcessStatus = otransferStatusList.FirstOrDefault(f => f.ORDER_ID == otransfer.OTRANSFER_ID && f.STATUS == InvOtransferStatus.Allocated);
                if (preProcessStatus != null)
                {
                    if (preProcessStatus.EXECUTE_B_DATE.HasValue || preProcessStatus.EXECUTE_E_DATE.HasValue)
                    {
                        wmsTranstee.PreProcessStatusList = new List<TorbezaOmsOTransferStatusArgs>
                        {
                            new TorbezaOmsOTransferStatusArgs
                            {
                                // Uses the same ProcessStatus value 30 as the header payload set
                                // below.
                                WmsStatusId = preProcessStatus.STATUS.ToString(),
                                ProcessStatus = 30,
                                ExecBy = User.UserID
                            }
                        };
                    }
                }
                wmsTranstee.OmsOrderId = otransfer.OMS_TRANSFER_ID;
                wmsTranstee.ExecBy = this.User.UserID;
                wmsTranstee.ProcessStatus = 30;
                wmsTranstee.WmsStatusId = otransfer.OTRANSFER_STATUS_SC.ToString();
                var detilArgs = new List<OTransferDetailArgs>(); //明细详情
                foreach (var detail in otransferDetailList)
                {
                    var tmep = new OTransferDetailArgs();
                    // A null OMS line id or null quantity is sent as 0 rather than null.
                    tmep.LineId = detail.OMS_TRANSFER_LINE_ID ?? 0;
                    tmep.OwnerId = detail.OWNER_ID;
                    tmep.SkuOwnerId = detail.SKU_OWNER_ID;
                    tmep.SkuId = detail.SKU_ID;
                    tmep.OtransferQty = detail.OTRANSFER_QTY ?? 0;
                    tmep.ToOwnerId = detail.TO_OWNER_ID;
                    tmep.ToSkuOwnerId = detail.TO_SKU_OWNER_ID;
                    tmep.ToSkuId = detail.TO_SKU_ID;
                    tmep.ToOtransferQty = detail.TO_OTRANSFER_QTY ?? 0;
                    // The match uses the detail's own OWNER_ID, while the stock query used the
                    // header owner. If the two differ nothing matches, and InvQty, AvailableQty
                    // and UnAvailableQty keep their defaults.
                    var InvInfo = invList.FirstOrDefault(f => f.OWNER_ID == detail.OWNER_ID && f.SKU_ID == detail.SKU_ID);
                    if (InvInfo != null)
                    {
                        tmep.InvQty = InvInfo.INV_QTY;
                        tmep.AvailableQty = InvInfo.AVAILABLE_QTY;
                        tmep.UnAvailableQty = InvInfo.UNAVAILABLE_QTY;
                    }
                    {
                        // The target lookup runs whether or not a source match was found. The
                        // extra braces only limit the scope of toInvInfo.
                        var toInvInfo = toInvList.FirstOrDefault(f => f.OWNER_ID == detail.TO_OWNER_ID && f.SKU_ID == detail.TO_SKU_ID);
                        if (toInvInfo != null)
                        {
                            tmep.ToInvQty = toInvInfo.INV_QTY;
                            tmep.ToAvailableQty = toInvInfo.AVAILABLE_QTY;
                            tmep.ToUnAvailableQty = toInvInfo.UNAVAILABLE_QTY;
                        }
                    }
                    detilArgs.Add(tmep);
                }
                wmsTranstee.detailArgs = detilArgs;
                // Pick-detail rows are queried once per transfer and only those with
                // OTRANSFER_STATUS_SC 30 are kept. Their TO_LOT values then drive a single
                // lot_attribute query.
                var otransferOPickDetail = repo.GetByQuery<inv_otransfer_opick_detail>(q => q.OTRANSFER_ID == otransfer.OTRANSFER_ID && q.OTRANSFER_STATUS_SC == 30);
                var lots = otransferOPickDetail.Select(s => s.TO_LOT);
                var reciptLotAttrList = repo.GetByQuery<lot_attribute>(x => lots.Contains(x.LOT));
                // Each pick-detail row becomes one history entry. Receipt ids, lot attributes and
                // dates come from the lot_attribute row of its TO_LOT and are null when no such
                // row exists. Missing produce, expire, created and updated dates become
                // 1900-01-01. LineId is mapped back to the OMS line through the WMS detail row
                // with the same LINE_ID, and falls back to 0.
                var otHistoryLst = otransferOPickDetail.Select(x =>
                {
                    var reciptLotAttr = reciptLotAttrList.FirstOrDefault(o => o.LOT == x.TO_LOT);
                    var wmsDetail = otransferDetailList.FirstOrDefault(o => o.OTRANSFER_ID == x.OTRANSFER_ID && o.LINE_ID == x.LINE_ID);
                    var otransferHistoryDto = new OwnerTransferDetailHistoryDto
                    {
                        ReceiptId = reciptLotAttr?.RECEIPT_ID,
                        ReceiptLineId = reciptLotAttr?.RECEIPT_LINE_ID,
                        Guid = x.GUID,
                        WhId = x.WH_ID,
                        //在这边是omsOTransfer.OmsTransferId
                        OtransferId = otransfer.OMS_TRANSFER_ID,
                        LineId = wmsDetail?.OMS_TRANSFER_LINE_ID ?? 0,
                        WmsOtransferId = x.OTRANSFER_ID,
                        WmsLineId = x.LINE_ID,
                        OtransferStatusSc = x.OTRANSFER_STATUS_SC,
                        OwnerId = x.OWNER_ID,
                        SkuOwnerId = x.SKU_OWNER_ID,
                        SkuId = x.SKU_ID,
                        ToOwnerId = x.TO_OWNER_ID,
                        ToSkuOwnerId = x.TO_SKU_OWNER_ID,
                        ToSkuId = x.TO_SKU_ID,
                        ToSkuName = x.TO_SKU_NAME,
                        SkuName = x.SKU_NAME,
                        OtransferQty = x.OTRANSFER_QTY ?? 0,
                        ToOtransferQty = x.TO_OTRANSFER_QTY ?? 0,
                        KeyLot = x.KEY_LOT,
                        Loc = x.LOC,
                        Lot = x.LOT,
                        LpnId = x.LPN_ID,
                        CaseId = x.CASE_ID,
                        UomId = x.UOM_ID,
                        EaUomId = x.EA_UOM_ID,
                        PackId = x.PACK_ID,
                        ToLot = x.TO_LOT,
                        ToKeyLot = x.TO_KEY_LOT,
                        ToLoc = x.TO_LOC,
                        ToLpnId = x.TO_LPN_ID,
                        ToCaseId = x.TO_CASE_ID,
                        PackQty = x.PACK_QTY ?? 0,
                        ToLotAttr01 = reciptLotAttr?.LOT_ATTR01,
                        ToLotAttr02 = reciptLotAttr?.LOT_ATTR02,
                        ToLotAttr03 = reciptLotAttr?.LOT_ATTR03,
                        ToLotAttr04 = reciptLotAttr?.LOT_ATTR04,
                        ToLotAttr05 = reciptLotAttr?.LOT_ATTR05,
                        ToLotAttr06 = reciptLotAttr?.LOT_ATTR06,
                        ToLotAttr07 = reciptLotAttr?.LOT_ATTR07,
                        ToLotAttr08 = reciptLotAttr?.LOT_ATTR08,
                        ToLotAttr09 = reciptLotAttr?.LOT_ATTR09,
                        ToLotAttr10 = reciptLotAttr?.LOT_ATTR10,
                        ToLotAttr11 = reciptLotAttr?.LOT_ATTR11,
                        ToLotAttr12 = reciptLotAttr?.LOT_ATTR12,
                        ToLotAttr13 = reciptLotAttr?.LOT_ATTR13,
                        ToLotAttr14 = reciptLotAttr?.LOT_ATTR14,
                        ToLotAttr15 = reciptLotAttr?.LOT_ATTR15,
                        ToLotAttr16 = reciptLotAttr?.LOT_ATTR16,
                        ToLotAttr17 = reciptLotAttr?.LOT_ATTR17,
                        ToLotAttr18 = reciptLotAttr?.LOT_ATTR18,
                        ToLotAttr19 = reciptLotAttr?.LOT_ATTR19,
                        ToLotAttr20 = reciptLotAttr?.LOT_ATTR20,
                        ToLotAttr21 = reciptLotAttr?.LOT_ATTR21,
                        ToLotAttr22 = reciptLotAttr?.LOT_ATTR22,
                        ToLotAttr23 = reciptLotAttr?.LOT_ATTR23,
                        ToLotAttr24 = reciptLotAttr?.LOT_ATTR24,
                        ToLotAttr25 = reciptLotAttr?.LOT_ATTR25,
                        ToLotAttr26 = reciptLotAttr?.LOT_ATTR26,
                        ToLotAttr27 = reciptLotAttr?.LOT_ATTR27,
                        ToLotAttr28 = reciptLotAttr?.LOT_ATTR28,
                        ToLotAttr29 = reciptLotAttr?.LOT_ATTR29,
                        ToLotAttr30 = reciptLotAttr?.LOT_ATTR30,
                        ToFactoryCode = reciptLotAttr?.FACTORY_CODE,
                        ToStorageLocation = reciptLotAttr?.STORAGE_LOCATION,
                        ToExternalLot = reciptLotAttr?.EXTERNAL_LOT,
                        ToSkuProperty = reciptLotAttr?.SKU_PROPERTY,
                        ToProduceDate = reciptLotAttr?.PRODUCE_DATE != null ? reciptLotAttr.PRODUCE_DATE.Value : new DateTime(1900, 1, 1),
                        ToExpireDate = reciptLotAttr?.EXPIRE_DATE != null ? reciptLotAttr.EXPIRE_DATE.Value : new DateTime(1900, 1, 1),
                        ToVendorId = reciptLotAttr?.VENDOR_ID,
                        CreatedBy = x.CREATED_BY,
                        CreatedDate = x.CREATED_DATE != null ? x.CREATED_DATE.Value : new DateTime(1900, 1, 1),
                        UpdatedBy = x.UPDATED_BY,
                        UpdatedDate = x.UPDATED_DATE != null ? x.UPDATED_DATE.Value : new DateTime(1900, 1, 1)
                    };
                    return otransferHistoryDto;
                }).ToList();
                wmsTranstee.HistoryArgs = otHistoryLst;
                result.Add(wmsTranstee);

            }
            return result;
        }

        /// <summary>
        /// Takes the "PickTask" lock manager for the current warehouse with the related condition
        /// enabled and calls Lock. The using block disposes the manager as soon as Lock returns, so
        /// nothing remains held after this method. Any reaction to conflicting pick work comes from
        /// Lock itself.
        /// </summary>
        private void CheckWavePickTaskDoing()
        {
            using (var Lock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("PickTask"))
            {
                Lock.SetWhId(CommonMethod.GetWhGid(_unity));
                Lock.SetRelatedCondition(true);
                Lock.Lock();
            }
        }

        /// <summary>
        /// Reads setting SYS-10208 for _order's owner. A missing, blank or "Y" value skips the
        /// check entirely. "N" compares only EXTERNAL_OTRANSFER_ID. Any other value is a
        /// comma-separated list of extra property names, so "OWNER_ID,WH_ID" compares
        /// EXTERNAL_OTRANSFER_ID, OWNER_ID and WH_ID.
        /// </summary>
        public void CheckDuplicate()
        {
            _sysSetting = new CacheSysSetting(_unity);
            _sysSetting.Register(_order.OWNER_ID, new string[] { "SYS-10208" });
            var duplicate = _sysSetting.Get("SYS-10208");
            if (duplicate == null || string.IsNullOrWhiteSpace(duplicate.VALUE) || duplicate.VALUE == "Y")
            {
                return;
            }
            var settingFieldsList = new List<string>() { "EXTERNAL_OTRANSFER_ID" };
            if ("N" != duplicate.VALUE)
            {
                settingFieldsList.AddRange(duplicate.VALUE.Split(',').RemoveNull().Distinct().ToList());
            }
            var properties = typeof(inv_otransfer).GetProperties().ToList();
            var fields = properties.Select(p => p.Name).ToList();
            // Every configured name must exactly match a property name of inv_otransfer, including
            // case. The first unknown name is reported in the error.
            var error = settingFieldsList.FirstOrDefault(p => !fields.Contains(p));
            if (!string.IsNullOrEmpty(error))
            {
                throw new BusinessException("InvOtransferServiceNew_00001".R().FormatStr(error));
            }
            var needCompareFields = properties.Where(p => settingFieldsList.Contains(p.Name)).ToList();
            // Cancelled and voided transfers are excluded, so only live orders count as
            // duplicates.
            var cacheExpression =
                new DefaultLambdaExpression<inv_otransfer>(p => p.OTRANSFER_STATUS_SC != CommonStatus.Cancelled && p.OTRANSFER_STATUS_SC != InvOtransferStatus.Voided);
            Dictionary<string, string> dicProperties = new Dictionary<string, string>();
            // A condition is appended only when _order has a non-null, non-blank value for that
            // field. An empty field therefore neither narrows the query nor appears in the error
            // text.
            foreach (var info in needCompareFields)
            {
                var value = info.GetValue(_order, null);
                if (value != null && !CommonMethod.CheckIsNull(value.ToString()))
                {
                    cacheExpression.Append(info.Name, value);
                    dicProperties.Add(info.Name, value.ToString());
                }
            }
            // Only the first matching order is examined.
            var q = _repo.GetQueryableByQuery<inv_otransfer>(cacheExpression.GetExpression(), false).FirstOrDefault();
            if (q != null)
            {
                // A match with the same OTRANSFER_ID and EXTERNAL_OTRANSFER_ID is the order
                // itself, for example when an existing order is saved again, and is not treated as
                // a duplicate.
                if (_order != null && _order.OTRANSFER_ID == q.OTRANSFER_ID && _order.EXTERNAL_OTRANSFER_ID == q.EXTERNAL_OTRANSFER_ID)
                {
                    return;
                }
                // _order is replaced by the existing record before the throw, so a caller that
                // catches the exception finds the matched order in _order.
                _order = q;
                var errorMessage = string.Empty;
								 // The message lists each compared field's localized name and
								 // value, such as "EXTERNAL_OTRANSFER_ID:X1,". The localized text
								 // with the existing order's id is then appended, and the whole
								 // message is raised with code INVOTRANSFER000001.
								 foreach (var kv in dicProperties)
								 {
									errorMessage += kv.Key.R() + ":" + kv.Value + ",";
								 }
								 errorMessage += string.Format("Inbound_000197".R(), q.OTRANSFER_ID);
                throw new BusinessException(errorMessage, "INVOTRANSFER000001");
            }
        }
    }
}
