/*
 * Receives a quantity of one SKU against an inbound receipt by spreading it over the receipt's
 * matching lines. ReceivingBySku maps the query lot DTO to LotAttributeDTO, calls
 * ReceivingBySKUWithoutUom, and turns any message it returns into a BusinessException. The main
 * method first validates the location, receipt, receipt status and candidate lines, reporting
 * failures through the ref message and an early return. It then opens a transaction unless one is
 * already active and walks the lines in LINE_ID order. For each line it builds one
 * receipt_detail_history record and hands it to ReceivingProcessor; errors inside this loop are
 * thrown rather than returned as messages.
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using System.Linq;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Other;
using System;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Common.Processor;
using Quantum.Framework;
using SCM.WMS7.Service.Common.ReceivingFilterDetail;
using System.Data;
using SCM.WMS7.DTO.Api;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class TelvovikService : BaseService, ITelvovikService
    {
        /// <summary>
        /// Receives qty of the SKU into toLoc from the given receipt lines (ReceivingBySKUWithoutUom
        /// in this warehouse); a receiving message is thrown.
        /// </summary>
        public ReceivingResult ReceivingBySku(string receiptId, string skuId, SCM.WMS7.DTO.Query.LotAttributeEditDTO skuLot, string toLoc, decimal qty, List<decimal> lineIds, ReceivingSkuDTO receivingInfo)
        {
            // Filled only by the callee; a non-empty value after the call means the receiving was
            // refused or a location lookup failed.
            string message = string.Empty;
            // A null skuLot stays null, which makes the callee blank the external lot and
            // LOT_ATTR01 to 03 and clear PRODUCE_DATE on every history record.
            var lot = skuLot == null ? null : WmsAutoMapper.Mapper.Map<SCM.WMS7.DTO.Query.LotAttributeEditDTO, LotAttributeDTO>(skuLot);
            // No ReceivingFilterDetailManager is passed, so the optional filter step in the callee
            // is skipped on this path.
            var result = ReceivingBySKUWithoutUom(receiptId, skuId, lot, toLoc, qty, _unity.Resolve<WHConfigQueryDTO>(), ref message, _unity, lineIds, null, receivingInfo);
            if (!string.IsNullOrEmpty(message))
            {
                throw new BusinessException(message);
            }
            return result;
        }

        #region 根据品规+任意数量+匹配条件收货
        public ReceivingResult ReceivingBySKUWithoutUom(string asnid,
             string skuid,
             LotAttributeDTO skulot,
             string tolocid,
             decimal qty,
             WHConfigQueryDTO wh,
             ref string message,
             IWmsWorkContext unity = null,
             List<decimal> Lineids = null,
             ReceivingFilterDetailManager receivingFilterDetail = null,
             ReceivingSkuDTO receivingInfo = null)
        {
            // The null fallback runs before the services are resolved from unity.
            unity = unity == null ? UnityTool.GetUnityContainer(ref wh) : unity;
            var crReceipt = unity.Resolve<CrudRepository<receipt>>();
            var ibCommonMethod = unity.Resolve<InboundCommonMethod>();
            var crReceiptDetail = unity.Resolve<CrudRepository<receipt_detail>>();
            var icfuc = unity.Resolve<InboundFunction>();
            // The DataContext of this unit of work is what the method later checks for an active
            // transaction and commits through.
            var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var receivingProcessor = unity.Resolve<ReceivingProcessor>();
            var crReceiptDetailLot = unity.Resolve<CrudRepository<receipt_detail_lot>>();

            ReceivingResult receivingResult = new ReceivingResult()
            {
                ReceiptID = asnid
            };
            string errorMsg = string.Empty;
            unity = unity == null ? UnityTool.GetUnityContainer(ref wh) : unity;
            if (!string.IsNullOrEmpty(tolocid))
            {
                // When the location is found, tolocid is replaced by the entity's LOC value. When
                // it is not found, message is set but processing continues with tolocid null, so
                // each line falls back to its own or a computed location.
                var loc = unity.Resolve<CrudRepository<location>>().GetByID(tolocid);
                if (loc == null)
                {
                    message = string.Format(C.R("WebApiService_000289"), tolocid);
                }
                tolocid = loc?.LOC;
            }
            var receipt = crReceipt.GetByID(asnid);
            if (receipt == null)
            {
                message = C.R("InboundInfoService_000020");
                return receivingResult;
            }
            // Status is the numeric receipt status as text, and ChnStatus is its display text from
            // the ReceiptStatus system code dictionary, falling back to the number when no
            // dictionary is returned.
            receivingResult.Status = receipt?.RECEIPT_STATUS_SC.ToString();
            var sysCodes = CommonMethod.GetSysCodeDictonary("ReceiptStatus", unity, null);
            receivingResult.ChnStatus = sysCodes == null ? receipt?.RECEIPT_STATUS_SC.ToString() : sysCodes[receipt?.RECEIPT_STATUS_SC.ToString()];
            // Reports the requested quantity, not the amount actually distributed over the lines
            // below.
            receivingResult.TotalReceivedQty = qty;

            var receiptDetailData = crReceiptDetail.GetByQuery(q => q.RECEIPT_ID == asnid);
            if (receiptDetailData.Any())
            {
                // Captured before any receiving, so DetailStatus shows each line's status as it
                // was when the call started.
                receivingResult.DetailStatus = receiptDetailData.ToDictionary(k => k.LINE_ID, v => v.RECEIPT_STATUS_SC);
            }
            // Every message from here on is written to the local errorMsg and copied to message
            // before the early return, with the receipt status fields filled in.
            errorMsg = ibCommonMethod.ReceiptStatusValidate(receipt.RECEIPT_ID, unity, true, true);
            if (!string.IsNullOrEmpty(errorMsg))
            {
                message = errorMsg;
                return receivingResult;
            }

            // Stays null when skuid is empty, so the empty-selection check further down rejects a
            // call without a SKU.
            List<receipt_detail> receiptDetails = null;

            if (!string.IsNullOrEmpty(skuid))
            {
                // skuid may be a barcode; it is resolved to a SKU id for the receipt's owner
                // before the lines are selected.
                var skuidinfo = CommonMethod.GetSkuIDBySkuBarcode("IN", asnid, receipt.OWNER_ID, skuid, null, wh);
                receiptDetails = crReceiptDetail.GetByQuery(q => q.RECEIPT_ID == asnid && q.SKU_ID == skuidinfo).OrderBy(o => o.LINE_ID).ToList();
                if (receiptDetails.Count == 0)
                {
                    errorMsg = C.R("InboundInfoService_000230") + ":" + skuid;
                    message = errorMsg;
                    return receivingResult;
                }
            }
            // When SYS-10030 is "Y" for the owner, lines already at Received status may be
            // received again; otherwise they are dropped here.
            var setting = CacheMethod.GetSetting("SYS-10030", receipt.OWNER_ID, unity);
            if (setting == null || setting.VALUE != "Y")
            {
                receiptDetails = receiptDetails?.Where(w => w.RECEIPT_STATUS_SC != ReceiptStatus.Received).ToList();
            }
            if (Lineids != null && Lineids.Any())
                if (Lineids.Any(a => a > 0))
                {
                    Lineids = Lineids.Where(w => w > 0).ToList();
                    receiptDetails = receiptDetails?.Where(w => Lineids.Contains(w.LINE_ID)).ToList();
                }
            if (receiptDetails == null || receiptDetails.Count == 0)
            {
                errorMsg = C.R("InboundInfoService_000213");
                message = errorMsg;
                return receivingResult;
            }
            if (receivingFilterDetail != null)
            {
                // The filtered list replaces the selection only when it is non-empty, so a filter
                // that matches nothing falls back to all selected lines.
                var temp = receivingFilterDetail.Filter(unity, receiptDetails, new ReceivingFilterInfo() { ReceivingQty = qty });
                if (temp.Count > 0)
                {
                    receiptDetails = temp;
                }
            }
            // Sorting again matters because the distribution loop gives any excess quantity to the
            // last line in this order.
            receiptDetails = receiptDetails.OrderBy(o => o.LINE_ID).ToList();
            try
            {
                // CheckReceiptStatus signals a refusal by throwing, and the exception text is
                // returned as the message with no transaction opened yet.
                icfuc.CheckReceiptStatus(unity, receipt.RECEIPT_ID, ReceiptStep.Receiving);
            }
            catch (Exception ex)
            {
                errorMsg = ex.Message;
                message = errorMsg;
                return receivingResult;
            }
            // The first line with status 40 (unless SYS-10030 is "Y"), 150 or 160 stops the whole
            // call before any line is received.
            foreach (var item in receiptDetails)
            {
                switch (item.RECEIPT_STATUS_SC)
                {
                    case 40:
                        if (setting == null || setting.VALUE != "Y")
                        {
                            errorMsg += C.R("InboundInfoService_000233") + ";";
                        }
                        break;
                    case 150:
                        errorMsg += C.R("InboundInfoService_000203") + ";";
                        break;
                    case 160:
                        errorMsg += C.R("InboundInfoService_000204") + ";";
                        break;
                }
                if (!string.IsNullOrEmpty(errorMsg))
                {
                    message = errorMsg;
                    return receivingResult;
                }
            }
            if (receivingInfo == null)
            {
                receivingInfo = new ReceivingSkuDTO();
            }

            // A new LPN id is requested only when AutoGenLpn is set and no LpnId was supplied, and
            // exactly one number must come back. The id reaches the caller through ReceivingInfo
            // on the result.
            if (receivingInfo.AutoGenLpn && string.IsNullOrEmpty(receivingInfo.LpnId))
            {
                //生成LPN
                unity.Resolve<CrudRepository<lpn>>();
                var lpns = NextNumGenService.GetInstance().GenNextNumStr("LPN_ID", 1, null, wh);
                if (lpns.Count != 1)
                {
                    message = C.R("InboundInfoService_000234");
                    return receivingResult;
                }
                receivingInfo.LpnId = lpns[0];
            }

            // If the caller already has a transaction open on this context, the method joins it
            // and leaves commit, rollback and disposal to the caller.
            bool isSelfTran = unitOfWork.DataContext.Database.CurrentTransaction == null;
            IDbContextTransaction transaction = null;
            if (isSelfTran)
            {
                transaction = unitOfWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted);
            }
            try
            {
                // SYS-10018 enables the check that refuses receipt dates before today. SYS-10011
                // holds a date format string, with a null value turned into an empty string.
                var configHis2017_2 = CacheMethod.GetSetting("SYS-10018", receipt.OWNER_ID, unity);
                var configHis2100 = CacheMethod.GetSetting("SYS-10011", receipt.OWNER_ID, unity);
                if (configHis2100 != null)
                {
                    configHis2100.VALUE = configHis2100.VALUE ?? "";
                }

                foreach (var item in receiptDetails)
                {
                    // Once the quantity is used up, the remaining lines are left untouched.
                    if (qty <= 0)
                    {
                        break;
                    }
                    List<ReceiptDetailHistoryEditDTO> listInfoEdit = new List<ReceiptDetailHistoryEditDTO>();
                    var infoEdit = new ReceiptDetailHistoryEditDTO();
                    var rdEntity = crReceiptDetail.GetByID(item.RECEIPT_ID, item.LINE_ID);
                    // totalB is the line's outstanding quantity, with missing expected or received
                    // values counted as 0.
                    decimal totalB = (rdEntity.EXPECTED_QTY ?? 0) - (rdEntity.RECEIVED_QTY ?? 0);
                    decimal thisR = 0;
                    // Each line except the last takes at most its outstanding quantity, and the
                    // last line takes whatever is left. For example, 15 over lines with 4, 3 and 5
                    // outstanding gives 4, 3 and 8. A line whose totalB is zero or negative gets
                    // thisR <= 0, leaves qty unchanged and is skipped.
                    if (item == receiptDetails.Last())
                    {
                        thisR = qty;
                        qty = 0;
                    }
                    else
                    {
                        thisR = qty >= totalB ? totalB : qty;
                        qty = qty >= totalB ? qty - Math.Max(totalB, 0) : 0;
                    }
                    if (thisR <= 0)
                    {
                        continue;
                    }
                    var rdhEntity1 = new receipt_detail_history();
                    rdhEntity1.GUID = Guid.NewGuid().ToString("N");
                    WmsAutoMapper.Mapper.Map(rdEntity, rdhEntity1);
                    // The lot row is mapped after the detail row, so its values win where both map
                    // to the same history field.
                    var rdlEntity = crReceiptDetailLot.GetByQuery(d => d.RECEIPT_ID == item.RECEIPT_ID && d.LINE_ID == item.LINE_ID).FirstOrDefault();
                    WmsAutoMapper.Mapper.Map(rdlEntity, rdhEntity1);
                    CommonMethod.ClearInDtoUserInfo(rdhEntity1);
                    rdhEntity1.RECEIVED_QTY = thisR;
                    // An existing receipt date is kept only for lines still New or Arrival;
                    // otherwise it is cleared so the date rules below assign a new one.
                    if (!new List<int>() { ReceiptStatus.New, ReceiptStatus.Arrival }.Contains(rdEntity.RECEIPT_STATUS_SC))
                    {
                        rdhEntity1.RECEIPT_DATE = null;
                    }
                    var sku = CacheMethod.GetSku(rdEntity.SKU_OWNER_ID, rdEntity.SKU_ID, unity);
                    var skuLoc = CacheMethod.GetSkuLoc(rdEntity.SKU_OWNER_ID, rdEntity.SKU_ID, unity);
                    // Location precedence is an explicit tolocid, unless empty or the literal text
                    // "null", then the line's LOC, then the location GetReceivingLoc computes from
                    // the SKU and its SKU location settings.
                    rdhEntity1.LOC = string.IsNullOrEmpty(rdEntity.LOC) ? icfuc.GetReceivingLoc(unity, null, sku, skuLoc, null, null) : rdEntity.LOC;
                    rdhEntity1.LOC = string.IsNullOrEmpty(tolocid) || tolocid.Equals("null") ? rdhEntity1.LOC : tolocid;   //如果前台有指定目标库位，则以目标库位为准
                    // A source LPN or case id that is already set is kept, and the order line's
                    // value is used only when the mapped value is empty.
                    rdhEntity1.LPN_ID = string.IsNullOrEmpty(rdhEntity1.LPN_ID) ? item.LPN_ID : rdhEntity1.LPN_ID;
                    rdhEntity1.CASE_ID = string.IsNullOrEmpty(rdhEntity1.CASE_ID) ? item.CASE_ID : rdhEntity1.CASE_ID;

                    // A caller-supplied net weight sets only the unit value and leaves
                    // TOTAL_NET_WGT as mapped. Otherwise the total is unit weight times received
                    // quantity, for example 2.5 × 4 = 10. Gross weight and volume below follow the
                    // same rule.
                    if (receivingInfo.NetWgt != null)
                    {
                        rdhEntity1.NET_WGT = receivingInfo.NetWgt;
                    }
                    else
                    {
                        rdhEntity1.NET_WGT = rdEntity.NET_WGT;
                        rdhEntity1.TOTAL_NET_WGT = rdEntity.NET_WGT * rdhEntity1.RECEIVED_QTY;
                    }
                    if (receivingInfo.GrossWgt != null)
                    {
                        rdhEntity1.GROSS_WGT = receivingInfo.GrossWgt;
                    }
                    else
                    {
                        rdhEntity1.GROSS_WGT = rdEntity.GROSS_WGT;
                        rdhEntity1.TOTAL_GROSS_WGT = rdEntity.GROSS_WGT * rdhEntity1.RECEIVED_QTY;
                    }
                    if (receivingInfo.Volume != null)
                    {
                        rdhEntity1.VOLUME = receivingInfo.Volume;
                    }
                    else
                    {
                        rdhEntity1.VOLUME = rdEntity.VOLUME;
                        rdhEntity1.TOTAL_VOLUME = rdEntity.VOLUME * rdhEntity1.RECEIVED_QTY;
                    }
                    if (!string.IsNullOrEmpty(receivingInfo.PackId))
                    {
                        rdhEntity1.PACK_ID = receivingInfo.PackId;
                    }
                    if (!string.IsNullOrEmpty(receivingInfo.UomId))
                    {
                        rdhEntity1.UOM_ID = receivingInfo.UomId;
                    }
                    // PackQty overrides the mapped value only when it is positive; null or zero
                    // keeps the mapped pack quantity.
                    if (receivingInfo.PackQty != null && receivingInfo.PackQty > 0)
                    {
                        rdhEntity1.PACK_QTY = receivingInfo.PackQty;
                    }
                    rdhEntity1.LENGTH = rdEntity.LENGTH;
                    rdhEntity1.WIDTH = rdEntity.WIDTH;
                    rdhEntity1.HEIGHT = rdEntity.HEIGHT;

                    // A missing skulot skips LotAttributeUpdate, and the lot fields read below
                    // are then treated as empty.
                    if (skulot != null)
                    {
                        icfuc.LotAttributeUpdate(skulot, rdhEntity1);
                    }
                    //重写赋值效期1(外部Lot)
                    if (string.IsNullOrEmpty(skulot?.EXTERNAL_LOT))
                    {
                        rdhEntity1.EXTERNAL_LOT = "";
                    }
                    else
                    {
                        rdhEntity1.EXTERNAL_LOT = skulot.EXTERNAL_LOT;
                    }
                    if (string.IsNullOrEmpty(skulot?.LOT_ATTR01))
                    {
                        rdhEntity1.LOT_ATTR01 = "";
                    }
                    else
                    {
                        rdhEntity1.LOT_ATTR01 = skulot.LOT_ATTR01;
                    }
                    if (string.IsNullOrEmpty(skulot?.LOT_ATTR02))
                    {
                        rdhEntity1.LOT_ATTR02 = "";
                    }
                    else
                    {
                        rdhEntity1.LOT_ATTR02 = skulot.LOT_ATTR02;
                    }
                    if (string.IsNullOrEmpty(skulot?.LOT_ATTR03))
                    {
                        rdhEntity1.LOT_ATTR03 = "";
                    }
                    else
                    {
                        rdhEntity1.LOT_ATTR03 = skulot.LOT_ATTR03;
                    }
                    if (skulot?.PRODUCE_DATE == null)
                    {
                        rdhEntity1.PRODUCE_DATE = null;
                    }
                    else
                    {
                        rdhEntity1.PRODUCE_DATE = skulot.PRODUCE_DATE;
                    }
                    //收货时间
                    if (!string.IsNullOrEmpty(configHis2100?.VALUE?.Trim()))
                    {
                        try
                        {
                            // Formats the current time with the SYS-10011 pattern and parses it
                            // back. A pattern that cannot round-trip aborts the whole receiving
                            // with a BusinessException, which rolls back any lines already
                            // processed when this method owns the transaction.
                            Convert.ToDateTime(DateTime.Now.ToString(configHis2100.VALUE));
                        }
                        catch
                        {
                            throw new BusinessException("SYS-10011" + C.R("InboundInfoService_000235"));
                        }
                        // The date is formatted with the SYS-10011 pattern and parsed again, so a
                        // pattern such as yyyy-MM-dd drops the time and stores midnight of that
                        // day.
                        rdhEntity1.RECEIPT_DATE = rdhEntity1.RECEIPT_DATE.HasValue ? DateTime.Parse(DateTime.Parse(rdhEntity1.RECEIPT_DATE.ToString()).ToString(configHis2100.VALUE)) : DateTime.Parse(DateTime.Now.ToString(configHis2100.VALUE));
                    }
                    if (configHis2017_2 != null && configHis2017_2.VALUE == "Y")
                    {
                        if (rdhEntity1.RECEIPT_DATE == null || rdhEntity1.RECEIPT_DATE == DateTime.MinValue)
                        {
                            if (!string.IsNullOrEmpty(configHis2100?.VALUE?.Trim()))
                            {
                                rdhEntity1.RECEIPT_DATE = DateTime.Parse(DateTime.Now.ToString(configHis2100.VALUE));
                            }
                            else
                            {
                                rdhEntity1.RECEIPT_DATE = DateTime.Now;
                            }
                        }
                        // Both dates are cut to the day, so a receipt date earlier today passes
                        // and any earlier day is refused.
                        DateTime lngReceiptDate = Convert.ToDateTime(CommonMethod.GetDateTimeValue(rdhEntity1.RECEIPT_DATE).ToString("yyyy-MM-dd"));
                        DateTime lngNowDate = Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd"));
                        if (lngReceiptDate < lngNowDate)
                        {
                            throw new BusinessException(C.R("InboundInfoService_000236"));
                        }
                    }
                    // Fallback so every history record leaves with a receipt date even when
                    // neither setting applies.
                    if (rdhEntity1.RECEIPT_DATE == null)
                    {
                        rdhEntity1.RECEIPT_DATE = DateTime.Now;
                    }
                    WmsAutoMapper.Mapper.Map(rdhEntity1, infoEdit);
                    listInfoEdit.Add(infoEdit);
                    #region 收货等处理
                    // Each line is processed and saved on its own with a one-item list, before the
                    // next line's quantity is computed.
                    receivingProcessor.SetProcessData(item.RECEIPT_ID, item.LINE_ID, true);
                    receivingProcessor.SetPara(false, null, "手工收货", null);
                    receivingProcessor.Exceute(listInfoEdit);
                    unitOfWork.DataContext.ChangeTracker.DetectChanges();
                    // When this method owns the transaction, these saves become final only at
                    // transaction.Commit below, and a failure on a later line rolls back all
                    // earlier lines too.
                    unitOfWork.Commit(true);
                    #endregion
                }
                receivingResult.ReceivingInfo = receivingInfo;
                if (isSelfTran)
                {
                    transaction.Commit();
                }
                return receivingResult;
            }
            catch (Exception ex)
            {
                //事务回滚  
                try
                {
                    if (isSelfTran)
                    {
                        // A failing rollback is only logged, and the original exception is still
                        // rethrown to the caller.
                        transaction.Rollback();
                    }
                }
                catch (Exception ex2)
                {
                    LogEx.LogDebug(ex2.Message);
                }
                throw ex;
            }
            finally
            {
                if (isSelfTran)
                {
                    // Disposed only when this method began the transaction; a joined caller
                    // transaction is left open.
                    transaction?.Dispose();
                }
            }
        }
        #endregion
    }

}
