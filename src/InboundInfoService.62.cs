/*
 * Receives goods against one inbound receipt from an RF scan. It picks the receipt detail lines
 * that match the scanned SKU barcode, case or LPN, or the whole receipt. It then spreads the
 * quantity across them in line order and writes one receipt_detail_history row per line through
 * InboundFunction.ExecuteReceiving. Location and status checks, owner settings and optional
 * filters narrow the lines before any write, and failures come back as message strings rather than
 * exceptions. Writes join the caller's open database transaction or start their own, and
 * afterwards the receipt status refresh and automatic QC or putaway run on the rows received.
 */
using Panda.DynamicWebApi.Attributes;
using Quantum.FrameWorkCore.BaseClass.DTO.Entity;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.BaseClass.Utilities;
using Quantum.FrameWorkCore.BaseClass.Utilities.Filter;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.ADO;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.Framework;
using SCM.Contract.RoleManage.Trans;
using SCM.Contract.WebWork;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Excel;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.DistributeOnlyFilterDetail;
using SCM.WMS7.Service.Common.Processor.Serial;
using SCM.WMS7.Service.Common.ReceivingFilterDetail;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using WebUI = Quantum.FrameWorkCore.WebUI;
namespace SCM.WMS7.Service
{
    /// <summary>
    /// 入库单维护
    /// </summary>
    public partial class InboundInfoService : BaseService, IInboundInfoService
    {
        #region RF/接口
        /// <summary>
        /// RF收货API
        /// </summary>
        /// <param name="asnid">收货单ID</param>
        /// <param name="fromskuid">扫描商品条码</param>
        /// <param name="fromcaseid">扫描箱码</param>
        /// <param name="fromlpnid">扫描托盘</param>
        /// <param name="skulot">批属性参数</param>
        /// <param name="tolpnid">扫描托盘</param>
        /// <param name="tocaseid">箱码</param>
        /// <param name="tolocid">rf扫描库位</param>
        /// <param name="qty">收货数量</param>
        public string ReceivingForRF(string asnid, string fromskuid, string fromcaseid, string fromlpnid, LotAttributeDTO skulot, string tolpnid, string tocaseid, string tolocid, ref decimal qty, Quantum.Framework.IWmsWorkContext unity, WHConfigQueryDTO wh = null,
            bool convertPackQty = true, ReceivingSkuDTO receivingInfo = null, List<ReceiptDetailDeclineDTO> declines = null, DistributeOnlyFilterDetailManager filter = null, bool setException = false, ReceiptDetailUdfApiDTO detailudf = null,
            ReceivingFilterDetailManager receivingFilterDetail = null, LpnEditDTO lpnDto = null, bool isOneKeyReceiving = false, List<decimal> Lineids = null, bool isPalletized = true, UnitOfWork<scmwmsContext> _unitofWork = null, string syspost = "N", UDFSettingDTO udfSettingDto = null)
        {
            // A caller-supplied unit of work lets this receiving share a context with the caller's
            // other writes; otherwise one is resolved from unity. The same _unitofWork is passed
            // on to ExecuteReceiving, ReceiptOperationNew and AutoAddQcOrPutaway.
            _unitofWork = _unitofWork ?? unity.Resolve<UnitOfWork<scmwmsContext>>();
            var _baseRepository = unity.Resolve<CrudRepositoryBase>();
            var _receiptRepository = unity.Resolve<CrudRepository<receipt>>();
            var _detailRepository = unity.Resolve<CrudRepository<receipt_detail>>();
            var _lotRepository = unity.Resolve<CrudRepository<receipt_detail_lot>>();
            var _inboundFunction = unity.Resolve<InboundFunction>();
            var _commonMethod = unity.Resolve<InboundCommonMethod>();
            var _receiptSerialSev = unity.Resolve<ReceiptSerialService>();

            // The literal string "null" is treated like an empty location. A given location must
            // exist, and its LOC value replaces the scanned id before it is stamped on the history
            // rows.
            if (!string.IsNullOrEmpty(tolocid) && !tolocid.Equals("null"))
            {
                var loc = unity.Resolve<CrudRepository<Model.Models.location>>().GetByID(tolocid);
                if (loc == null)
                {
                    return string.Format(WebUI.C.R("WebApiService_000289"), tolocid);
                }
                tolocid = loc.LOC;
            }
            var asn = _receiptRepository.GetByID(asnid);

            if (asn == null)
            {
                return WebUI.C.R("InboundInfoService_000020");
            }
            // _totalqty starts from what the receipt already shows as received and each line adds
            // to it. On success it is written back to qty, so the caller gets the receipt's new
            // running total, not only this scan.
            decimal _totalqty = asn.TOTAL_RECEIVED_QTY ?? 0;
            string strmsg = _commonMethod.ReceiptStatusValidate(asn.RECEIPT_ID, unity, true, isPalletized);
            if (!string.IsNullOrEmpty(strmsg))
            {
                return strmsg;
            }
            string _operationDes = string.Empty;
            List<receipt_detail> dts = null;
            // Line selection: one-key takes every line of the receipt, and the SKU, case and LPN
            // branches below each replace dts when their scan value is given, so the last
            // non-empty one wins. One-key, case and LPN also overwrite qty with the outstanding
            // quantity of their lines, so an entered quantity is not used for them.
            if (isOneKeyReceiving)//一键收货
            {
                dts = _detailRepository.GetByQuery(q => q.RECEIPT_ID == asnid).ToList();
                // Outstanding quantity per line is expected minus received, in packs when
                // convertPackQty is set. For example, expected 24, received 6 and PACK_QTY 12 give
                // 2 - 0.5 = 1.5. A line with a null quantity yields null and adds nothing to the
                // sum.
                qty = decimal.Parse(dts.Sum(q => convertPackQty ? (q.EXPECTED_QTY / CommonMethod.GetDecValue(q.PACK_QTY)) - (q.RECEIVED_QTY / CommonMethod.GetDecValue(q.PACK_QTY)) : q.EXPECTED_QTY - q.RECEIVED_QTY).ToString());
                _operationDes = "InboundInfoService_000228";
            }
            // The scanned barcode is resolved to a SKU id for this receipt and owner. Its lines
            // are kept in LINE_ID order, and qty stays as entered.
            if (!string.IsNullOrEmpty(fromskuid))
            {
                //查找子码对应的商品
                var skuidinfo = SCM.WMS7.Service.Common.CommonMethod.GetSkuIDBySkuBarcode("IN", asnid, asn.OWNER_ID, fromskuid, null, wh);
                _operationDes = "InboundInfoService_000229";
                dts = _detailRepository.GetByQuery(q => q.RECEIPT_ID == asnid && q.SKU_ID == skuidinfo).OrderBy(o => o.LINE_ID).ToList();
                //第一步按照RF的规则过滤
                if (filter != null)
                {
                    // The filter works on query DTOs with the lot attributes as criteria. The DTO
                    // list left after filtering is matched back to the entities by LINE_ID,
                    // keeping the filter's order.
                    var receiptItems = WmsAutoMapper.Mapper.Map<List<receipt_detail>, List<ReceiptDetailQueryDTO>>(dts);
                    filter.Filter(_baseRepository, receiptItems, skulot);
                    var receiptDetails = new List<receipt_detail>();
                    foreach (var receiptItem in receiptItems)
                    {
                        receiptDetails.Add(dts.First(n => n.LINE_ID == receiptItem.LINE_ID));
                    }

                    dts = receiptDetails;
                }
                // An empty match here returns at once with the scanned barcode appended, before
                // the general no-lines check below.
                if (dts.Count == 0)
                {
                    return WebUI.C.R("InboundInfoService_000230") + ":" + fromskuid;
                }
            }
            //收货条码箱条码不能同时存在
            if (!string.IsNullOrEmpty(fromcaseid))
            {
                dts = _detailRepository.GetByQuery(q => q.RECEIPT_ID == asnid && q.CASE_ID == fromcaseid).ToList();
                qty = decimal.Parse(dts.Sum(q => convertPackQty ? (q.EXPECTED_QTY / CommonMethod.GetDecValue(q.PACK_QTY)) - (q.RECEIVED_QTY / CommonMethod.GetDecValue(q.PACK_QTY)) : q.EXPECTED_QTY - q.RECEIVED_QTY).ToString());
                _operationDes = "InboundInfoService_000231";
            }
            if (!string.IsNullOrEmpty(fromlpnid))
            {
                dts = _detailRepository.GetByQuery(q => q.RECEIPT_ID == asnid && q.LPN_ID == fromlpnid).ToList();
                qty = decimal.Parse(dts.Sum(q => convertPackQty ? (q.EXPECTED_QTY / CommonMethod.GetDecValue(q.PACK_QTY)) - (q.RECEIVED_QTY / CommonMethod.GetDecValue(q.PACK_QTY)) : q.EXPECTED_QTY - q.RECEIVED_QTY).ToString());
                _operationDes = "InboundInfoService_000232";
            }

            // Unless owner setting SYS-10030 is "Y", lines already in Received status are dropped.
            // With "Y" they stay selectable and are not rejected by the status loop below.
            var owner_work_setting = SCM.WMS7.Service.Common.CacheMethod.GetSetting("SYS-10030", asn.OWNER_ID, unity);
            if (owner_work_setting == null || owner_work_setting.VALUE != "Y")
            {
                dts = dts?.Where(w => w.RECEIPT_STATUS_SC != ReceiptStatus.Received).ToList();
            }
            if (Lineids != null && Lineids.Any())
            {
                if (Lineids.Any(a => a > 0))//行号大于0，才考虑ID集合
                {
                    Lineids = Lineids.Where(w => w > 0).ToList();
                    dts = dts?.Where(q => Lineids.Contains(q.LINE_ID)).ToList();
                }
            }
            if (dts == null || dts.Count == 0)
            {
                return WebUI.C.R("InboundInfoService_000213");
            }

            // The receiving filter may narrow lines by the requested quantity. An empty result is
            // ignored and the previous lines are kept, so this step never empties the selection.
            if (receivingFilterDetail != null)
            {
                var _item = receivingFilterDetail.Filter(unity, dts, new ReceivingFilterInfo() { ReceivingQty = qty });

                if (_item.Count > 0)
                    dts = _item;
            }


            // Sorting by LINE_ID fixes the allocation order below, so lower line numbers fill
            // first.
            dts = dts.OrderBy(o => o.LINE_ID).ToList();
            try
            {
                // A failed receiving-step check returns its exception message instead of throwing.
                _inboundFunction.CheckReceiptStatus(unity, asn.RECEIPT_ID, ReceiptStep.Receiving);
            }
            catch (Exception e)
            {
                return e.Message;
            }
            // A Canceled or Closed line, or a Received line when SYS-10030 is not "Y", stops the
            // whole call before anything is written. strmsg is empty on entry here, because the
            // earlier status validation would have returned otherwise.
            foreach (var item in dts)
            {
                if (item.RECEIPT_STATUS_SC == ReceiptStatus.Received)
                {
                    if (owner_work_setting == null || owner_work_setting.VALUE != "Y")
                    {
                        strmsg += WebUI.C.R("InboundInfoService_000233") + ";";
                    }
                }
                else if (item.RECEIPT_STATUS_SC == ReceiptStatus.Canceled)
                {
                    strmsg += WebUI.C.R("InboundInfoService_000203") + ";";
                }
                else if (item.RECEIPT_STATUS_SC == ReceiptStatus.Closed)
                {
                    strmsg += WebUI.C.R("InboundInfoService_000204") + ";";
                }
                if (!string.IsNullOrEmpty(strmsg))
                {
                    return strmsg;
                }
            }
            // A missing receivingInfo becomes an empty one, so later property reads need no null
            // checks.
            if (receivingInfo == null)
            {
                receivingInfo = new ReceivingSkuDTO();
            }

            //自动生产LPN
            if (receivingInfo.AutoGenLpn && string.IsNullOrEmpty(receivingInfo.LpnId))
            {
                // When AutoGenLpn is set and no LpnId is given, exactly one new LPN number is
                // drawn. It becomes tolpnid inside the transaction, so every line of this call is
                // received onto that one LPN.
                var _lpns = _nextNumberGenService.GenNextNumStr("LPN_ID", 1, unity, wh);
                if (_lpns.Count != 1)
                {
                    return WebUI.C.R("InboundInfoService_000234");
                }
                receivingInfo.LpnId = _lpns[0];
            }
            // rList collects the history rows written in this call. It is cleared on failure, so
            // automatic QC or putaway after the transaction only sees rows from a successful run.
            var rList = new List<receipt_detail_history>();
            // flg records whether a transaction is already open on the context. If so, none is
            // started here and the outer owner commits or rolls back; only a transaction begun
            // here is committed, rolled back and disposed by this method.
            var flg = _unitofWork.DataContext.Database.CurrentTransaction != null;
            var transaction = !flg ? _unitofWork.DataContext.Database.BeginTransaction() : null;
            try
            {
                if (receivingInfo.AutoGenLpn && !string.IsNullOrEmpty(receivingInfo.LpnId))
                    tolpnid = receivingInfo.LpnId;

                //获取单据设置收货否生成库存时间
                var isCreatedInvenDate = CacheMethod.GetSetting("SYS-10018", asn.OWNER_ID, unity);
                //获取单据设置生成库存的时间
                var createInvenDateValue = CacheMethod.GetSetting("SYS-10011", asn.OWNER_ID, unity);
                // SYS-10011 holds a date format used to normalize receipt dates, and SYS-10018 =
                // "Y" turns on the date checks below. A null format becomes an empty string, so
                // Trim works and the format counts as unset.
                if (createInvenDateValue.VALUE == null)
                    createInvenDateValue.VALUE = "";
                for (int i = 0; i < dts.Count; i++)
                {

                    var item = dts[i];
                    // Once the quantity is used up, the remaining lines are skipped.
                    if (qty <= 0)
                    {
                        break;
                    }
                    // The line is read again by key, so the outstanding quantity is taken from the
                    // repository's EXPECTED_QTY and RECEIVED_QTY for that key.
                    var detail = _detailRepository.GetByID(item.RECEIPT_ID, item.LINE_ID);
                    decimal _remainqty = 0;
                    if (convertPackQty)
                    {
                        _remainqty = decimal.Parse(((detail.EXPECTED_QTY / CommonMethod.GetDecValue(detail.PACK_QTY))
                       - (detail.RECEIVED_QTY / CommonMethod.GetDecValue(detail.PACK_QTY))).ToString());
                    }
                    else
                    {
                        _remainqty = detail.EXPECTED_QTY.GetValueOrDefault() - detail.RECEIVED_QTY.GetValueOrDefault();
                    }

                    decimal receivingqty = 0;
                    // Every line but the last takes at most its outstanding quantity, and the last
                    // line takes whatever is left, even above its outstanding amount. With qty 10
                    // and outstanding 4, 3, 5 the lines get 4, 3 and 3; with outstanding 4 and 2
                    // they get 4 and 6. An over-received line (outstanding -2) gets -2, leaves qty
                    // unchanged through Math.Max, and is skipped below.
                    if (item == dts.Last())
                    {
                        receivingqty = qty;
                        qty = 0;
                    }
                    else
                    {
                        receivingqty = qty >= _remainqty ? _remainqty : qty;
                        qty = qty >= _remainqty ? qty - Math.Max(_remainqty, 0) : 0;
                    }
                    if (receivingqty <= 0)
                    {
                        continue;
                    }
                    // A fresh GUID identifies this history row and later links serial records
                    // through RDH_GUID. Detail fields are mapped first and lot fields over them,
                    // so lot values win where both set the same member.
                    var rdh = new receipt_detail_history();
                    rdh.GUID = Guid.NewGuid().ToString("N");
                    //添加历史
                    WmsAutoMapper.Mapper.Map(detail, rdh);

                    var lot = _lotRepository.GetByQuery(d => d.RECEIPT_ID == item.RECEIPT_ID && d.LINE_ID == item.LINE_ID).FirstOrDefault();
                    WmsAutoMapper.Mapper.Map(lot, rdh);
                    rdh.RECEIPT_LINE_ID = detail.LINE_ID;

                    //清空创建信息以及修改信息
                    CommonMethod.ClearInDtoUserInfo<receipt_detail_history>(rdh);
                    // RECEIVED_QTY starts as the allocated amount. A line not in New or Arrival
                    // status has its receipt date cleared, and the date is filled in further down.
                    rdh.RECEIVED_QTY = receivingqty;
                    //如果单据状态为01 03则收获日期取当前系统时间
                    if (!(new List<int>() { ReceiptStatus.New, ReceiptStatus.Arrival }.Contains(detail.RECEIPT_STATUS_SC)))
                    {
                        rdh.RECEIPT_DATE = null;
                    }
                    //RF默认转换箱规
                    if (convertPackQty)
                    {
                        // In pack mode the allocated packs become units: 3 packs with PACK_QTY 12
                        // record 36.
                        rdh.RECEIVED_QTY = rdh.RECEIVED_QTY * CommonMethod.GetDecValue(detail.PACK_QTY);
                    }

                    //商品库存默认位置
                    var sku = CacheMethod.GetSku(detail.SKU_OWNER_ID, detail.SKU_ID, unity);
                    // Location precedence over the next lines is: the scanned target location,
                    // then the line's own LOC, then the SKU's default receiving location from
                    // GetReceivingLoc.
                    var skuloc = CacheMethod.GetSkuLoc(detail.SKU_OWNER_ID, detail.SKU_ID, unity);
                    //更新为实际呢收货库位
                    rdh.LOC = string.IsNullOrEmpty(detail.LOC) ? _inboundFunction.GetReceivingLoc(unity, null, sku, skuloc) : detail.LOC;
                    rdh.LOC = string.IsNullOrEmpty(tolocid) || tolocid.Equals("null") ? rdh.LOC : tolocid;
                    // LPN and case fall back to the line's own values when no target was scanned.
                    rdh.LPN_ID = string.IsNullOrEmpty(tolpnid) ? item.LPN_ID : tolpnid;//需要用户输入LPN，弄成可修改列
                    rdh.CASE_ID = string.IsNullOrEmpty(tocaseid) ? item.CASE_ID : tocaseid;
                    // Weight and volume entered in receivingInfo replace only the per-unit value,
                    // and the total is left as the mapping set it. Without an entry, the total is
                    // the line's unit value times the unit quantity, e.g. NET_WGT 0.5 × 36 units =
                    // 18.
                    if (receivingInfo.NetWgt != null)
                    {
                        rdh.NET_WGT = receivingInfo.NetWgt;
                    }
                    else
                    {
                        rdh.NET_WGT = detail.NET_WGT;
                        rdh.TOTAL_NET_WGT = detail.NET_WGT * rdh.RECEIVED_QTY;
                    }
                    if (receivingInfo.GrossWgt != null)
                    {
                        rdh.GROSS_WGT = receivingInfo.GrossWgt;
                    }
                    else
                    {
                        rdh.GROSS_WGT = detail.GROSS_WGT;
                        rdh.TOTAL_GROSS_WGT = detail.GROSS_WGT * rdh.RECEIVED_QTY;
                    }
                    if (receivingInfo.Volume != null)
                    {
                        rdh.VOLUME = receivingInfo.Volume;
                    }
                    else
                    {
                        rdh.VOLUME = detail.VOLUME;
                        rdh.TOTAL_VOLUME = detail.VOLUME * rdh.RECEIVED_QTY;
                    }
                    //人工录入的箱规
                    if (!string.IsNullOrEmpty(receivingInfo.PackId))
                    {
                        // A manually entered pack id, unit, or positive pack quantity overrides
                        // the mapped one. The received quantity was already converted with the
                        // line's own PACK_QTY above.
                        rdh.PACK_ID = receivingInfo.PackId;
                    }
                    if (!string.IsNullOrEmpty(receivingInfo.UomId))
                    {
                        rdh.UOM_ID = receivingInfo.UomId;
                    }
                    if (receivingInfo.PackQty != null && receivingInfo.PackQty > 0)
                    {
                        rdh.PACK_QTY = receivingInfo.PackQty;
                    }

                    rdh.LENGTH = detail.LENGTH;
                    rdh.WIDTH = detail.WIDTH;
                    rdh.HEIGHT = detail.HEIGHT;

                    // Scanned lot attributes are applied after all mapped values, so they take
                    // precedence.
                    if (skulot != null)
                        _inboundFunction.LotAttributeUpdate(skulot, rdh);

                    //如果设置了生成库存时间，则更新生成库存时间
                    if (!string.IsNullOrEmpty(createInvenDateValue.VALUE.Trim()))
                    {
                        // The SYS-10011 format is first tried on the current time, and a format
                        // that does not parse back into a date raises a BusinessException. The
                        // receipt date, or now, is then formatted and reparsed, dropping what the
                        // format omits: with "yyyy-MM-dd" a time of 14:35 becomes midnight.
                        try
                        {
                            Convert.ToDateTime(DateTime.Now.ToString(createInvenDateValue.VALUE));
                        }
                        catch
                        {
                            throw new BusinessException("SYS-10011" + WebUI.C.R("InboundInfoService_000235"));
                        }
                        rdh.RECEIPT_DATE = rdh.RECEIPT_DATE != null ? DateTime.Parse(DateTime.Parse(rdh.RECEIPT_DATE.ToString()).ToString(createInvenDateValue.VALUE)) : DateTime.Parse(DateTime.Now.ToString(createInvenDateValue.VALUE));
                    }
                    // With SYS-10018 = "Y", a missing or MinValue date is set to now, normalized
                    // by the format when one is set. A date whose day is before today is rejected,
                    // so receipts cannot be back-dated.
                    if (isCreatedInvenDate != null && isCreatedInvenDate.VALUE == "Y")
                    {
                        if (rdh.RECEIPT_DATE == null || rdh.RECEIPT_DATE == DateTime.MinValue)
                        {
                            if (!string.IsNullOrEmpty(createInvenDateValue.VALUE.Trim()))
                            {
                                rdh.RECEIPT_DATE = DateTime.Parse(DateTime.Now.ToString(createInvenDateValue.VALUE));
                            }
                            else
                            {
                                rdh.RECEIPT_DATE = DateTime.Now;
                            }
                        }

                        var rddate = Convert.ToDateTime(CommonMethod.GetDateTimeValue(rdh.RECEIPT_DATE).ToString("yyyy-MM-dd"));
                        var nowdate = Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd"));
                        if (rddate < nowdate)
                        {
                            throw new BusinessException(WebUI.C.R("InboundInfoService_000236"));
                        }
                    }

                    // Any date still unset defaults to the current time.
                    if (rdh.RECEIPT_DATE == null)
                    {
                        rdh.RECEIPT_DATE = DateTime.Now;
                    }

                    // The rule check runs on this single row. The first result with IS_OK "N"
                    // throws into the catch below and aborts the loop, while a "Y" result supplies
                    // the excess quantity passed to ExecuteReceiving.
                    var verifyResults = _inboundFunction.ReceivingRuleCheck(unity, new List<receipt_detail_history> { rdh },
                        null, null, null, null, receivingInfo);

                    if (!string.IsNullOrEmpty(receivingInfo.LpnId))
                    {
                        tolpnid = receivingInfo.LpnId;
                    }

                    var excessQty = decimal.Zero;
                    if (verifyResults.FirstOrDefault(f => f.IS_OK == "N") != null)
                    {
                        var verifyResult = verifyResults.FirstOrDefault(f => f.IS_OK == "N");
                        throw new BusinessException(verifyResult.ERROR_MSG, verifyResult.ERROR_MSG_CODE);
                    }
                    else if (verifyResults.FirstOrDefault(f => f.IS_OK == "Y") != null)
                    {
                        excessQty = verifyResults.FirstOrDefault(f => f.IS_OK == "Y").ExcessQty;
                    }

                    if (udfSettingDto != null)
                    {
                        rdh.Extend(udfSettingDto, "RDH_");
                    }

                    // IsSkipShelfCheck is false, so ExecuteReceiving is asked to keep its shelf
                    // check for RF receipts.
                    var receivingParameter = new ReceivingParameter { IsSkipShelfCheck = false };
                    _inboundFunction.ExecuteReceiving(unity, _unitofWork, asn, detail, lot, rdh, sku, null, null, null, wh, receivingParameter, excessQty);

                    //receipt serial
                    if (receivingInfo.SerialList != null && receivingInfo.SerialList.Any())
                    {
                        // Each scanned serial is looked up by its QR code. If the lookup throws,
                        // the scanned serial number, carton and code are used as they are, and an
                        // empty serial list is rejected. The serial service is primed with
                        // receipt, owner, SKU and options before ScanSerial, and the serial
                        // history row read after it supplies the pack quantity and is linked to
                        // this row by RDH_GUID.
                        var baseInfoService = unity.Resolve<IBaseInfoService>();
                        foreach (var serialItem in receivingInfo.SerialList)
                        {
                            SerialNOQueryDTO serialNoInfo = null;
                            try
                            {
                                serialNoInfo = baseInfoService.GetSerialByBarcode(item.OWNER_ID, item.SKU_ID, serialItem.SERIAL_QR_CODE);
                            }
                            catch (Exception)
                            {
                                serialNoInfo = new SerialNOQueryDTO
                                {
                                    SERIAL_NO_LIST = new List<string> { serialItem.SERIAL_NO },
                                    SerialList = new List<SerialEntity>
                                {
                                    new SerialEntity
                                    {
                                        SERIAL_NO = serialItem.SERIAL_NO,
                                        CARTON_NO = serialItem.CARTON_NO,
                                        SERIAL_QR_CODE = serialItem.SERIAL_QR_CODE
                                    }
                                }
                                };
                            }

                            if (!serialNoInfo.SERIAL_NO_LIST.Any())
                            {
                                throw new BusinessException(string.Format(WebUI.C.R("InboundInfoService_000237"), item.OWNER_ID, item.SKU_ID, serialItem.SERIAL_QR_CODE));
                            }
                            _receiptSerialSev.SetProcessData(item.RECEIPT_ID, item.OWNER_ID, item.SKU_ID);
                            _receiptSerialSev.Options = new ReceiptSerialOptions { FromSerialNo = serialItem.SERIAL_QR_CODE, CartonNumber = serialItem.CARTON_NO };
                            _receiptSerialSev.ScanSerial(serialNoInfo.SERIAL_NO_LIST, skulot?.SKU_PROPERTY);
                            var rsdh = _baseRepository.Get<receipt_serial_detail_history>(n => n.RECEIPT_ID == item.RECEIPT_ID && n.SKU_ID == item.SKU_ID && n.OWNER_ID == item.OWNER_ID && n.SERIAL_NO == serialItem.SERIAL_NO);
                            var packQty = rsdh.PACK_QTY ?? 0;
                            _receiptSerialSev.SetParam(rsdh);
                            var dtoSerial = WmsAutoMapper.Mapper.Map(rsdh, new ReceiptSerialDetailHistoryEditDTO());
                            dtoSerial.Extend(rdh);
                            dtoSerial.RDH_GUID = rdh.GUID;
                            dtoSerial.PACK_QTY = packQty;
                            _receiptSerialSev.ReceivingSerial(dtoSerial, packQty);
                        }
                    }

                    // The entered LPN weight is stored as text in LPN_UDF1 of the LPN named by
                    // receivingInfo.LpnId.
                    if (receivingInfo.LpnWeight != null)
                    {
                        var lpn = _baseRepository.GetByID<Model.Models.lpn>(receivingInfo.LpnId);
                        lpn.LPN_UDF1 = receivingInfo.LpnWeight.Value.ToString();
                        _baseRepository.Update(lpn);
                    }

                    //更改 LPN 状态
                    UpdateDetailLpnIsReceived(_baseRepository, asn, rdh);
                    // The running total adds this line's allocation multiplied by the line's
                    // PACK_QTY.
                    _totalqty += receivingqty * CommonMethod.GetDecValue(detail.PACK_QTY);

                    // The EDI sync flag is set after ExecuteReceiving has used the row, so it
                    // shows on the row kept in rList for QC or putaway.
                    if (syspost == "Y") rdh.IS_EDI_SYNC_FLG = "T";
                    rList.Add(rdh);
                }

                // After all lines, the header status is recomputed, and a receiving operation is
                // logged with the description chosen by the selection branch. Then the unit of
                // work is committed.
                asn.RECEIPT_STATUS_SC = _commonMethod.GetReceiptStatus(asn.RECEIPT_ID, unity);
                _commonMethod.ReceiptOperationNew(asn.RECEIPT_ID, string.Empty, "BaseInfoService_000062", string.Empty, _operationDes, unity, _unitofWork);

                _unitofWork.Commit(true);

                //增加拒收记录
                if (declines != null)
                {
                    // Declines are recorded against the first selected line only, after the
                    // unit-of-work commit.
                    var firstdt = dts[0];
                    var _receiptservice = new ReceiptService(null, unity);
                    _receiptservice.Decline(firstdt.RECEIPT_ID, firstdt.LINE_ID, declines);
                }

                // 收货自定义字段回写
                if (null != detailudf)
                {
                    // UDF values are copied onto one DTO per selected line, including lines that
                    // received nothing in this call.
                    var detailDTOs = dts.Select(s => new ReceiptDetailUdfApiDTO { RECEIPT_ID = s.RECEIPT_ID, LINE_ID = s.LINE_ID }).ToList();
                    detailDTOs.ForEach(e => detailudf.RDEF_LINE_NO_COPY(e));
                    UpdateReceiptDetailUdf(unity, detailDTOs);
                }

                // 维护已收货LPN自定义字段
                if (!string.IsNullOrEmpty(tolpnid) && lpnDto != null && !CommonMethod.DTOValueIsNull(lpnDto, "LPN_ID"))
                {
                    // LPN UDF maintenance needs a target LPN; a DTO without LPN_ID is pointed at
                    // that LPN.
                    if (string.IsNullOrEmpty(lpnDto.LPN_ID))
                        lpnDto.LPN_ID = tolpnid;

                    UpdateLpns(unity, new List<LpnEditDTO> { lpnDto });
                }
                if (!flg)
                {
                    transaction.Commit();
                }
                // On success qty becomes the receipt's running received total; on failure it keeps
                // whatever the allocation loop left.
                qty = _totalqty;
            }
            catch (Exception e)
            {
                // On any failure the unit of work is reset and the collected rows are dropped, so
                // no QC or putaway follows. A transaction begun here is rolled back, and the
                // message is returned rather than thrown; with setException a BusinessException is
                // also handed back through receivingInfo.
                _unitofWork.Reset();
                rList.Clear();
                if (!flg)
                {
                    transaction.Rollback();
                }
                strmsg = e.Message;
                if (setException && receivingInfo != null && e is BusinessException)
                {
                    receivingInfo.Exception = e as BusinessException;
                }
                Quantum.FrameWorkCore.Log.LogEx.LogInfo("RF收货," + Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(e, false));
                Quantum.FrameWorkCore.Log.LogEx.LogInfo("RF收货," + Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(e, false));
            }
            finally
            {
                if (!flg)
                {
                    transaction.Dispose();
                }
            }

            // The status refresh is requested after success and failure alike, while QC or putaway
            // only follows when rows were received.
            _commonMethod.UpdateReceiptStatusAsync(asnid, ReceiptStep.Receiving, wh);
            //自动QC
            if (rList.Count > 0)
            {

                _inboundFunction.AutoAddQcOrPutaway(asnid, string.Empty, string.Empty, rList, null, "RECEIVING", wh, unity, _unitofWork);
            }
            // An empty string means success; any other value is the message for the RF user.
            return strmsg;
        }
        #endregion
    }
}
