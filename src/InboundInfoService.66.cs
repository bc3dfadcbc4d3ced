/*
 * Receives stock against one or more inbound receipts (ASNs) in a single database transaction,
 * optionally narrowed to one SKU barcode, case or LPN and capped at a requested quantity. The
 * method works in two passes: it first builds an in-memory receipt_detail_history row for each
 * open line and validates it with InboundFunction.ReceivingRuleCheck, then, only if no line failed
 * and the quantity fits, posts the rows with ExecuteReceiving until the quantity is used up. After
 * the commit it calls UpdateReceiptStatusAsync and AutoAddQcOrPutaway for each receipt that was
 * received. It then re-reads the receipts to report status and received totals.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common;
using System.Transactions;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx;
using Dapper;
using System.Data;
using SCM.RoleManage.DTO;
using SCM.WMS7.Service.Tools;
using System.Dynamic;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Other;
using Newtonsoft.Json;
using SCM.Contract.WebWork.DTO;
using SCM.Contract.Cloud.DTO;
using SCM.WMS7.Service.Common.Entity;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.QueryObject;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.BusinessLog;
using SCM.FrameworkCore.NetCore;
using Quantum.Framework;
using Quantum.Framework.Infrastructure.UI;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.DTO.Api;
using ReceiptResult = SCM.WMS7.DTO.Other.ReceivingResult;
using Microsoft.AspNetCore.Mvc;

namespace SCM.WMS7.Service
{
    public partial class InboundInfoService : BaseService, IInboundInfoService
    {
                /// <summary>
        /// 入库(多ASN收货、指定数量)
        /// </summary>
        /// <param name="asnids">ASN</param>
        /// <param name="fromskuid">SKU</param>
        /// <param name="fromcaseid">Case</param>
        /// <param name="fromlpnid">LPN</param>
        /// <param name="skulot">Lot属性（按ASN收货时限制Lot属性输入）</param>
        /// <param name="tolpnid">目的LPN</param>
        /// <param name="tocaseid">目标Case</param>
        /// <param name="tolocid">目的库位</param>
        /// <param name="qty">入库数量</param>
        /// <param name="unity">工作上下文（事务）</param>
        /// <returns></returns>
        public List<ReceiptResult> ReceivingForMultiAsn(List<string> asnids, string fromskuid, string fromcaseid, string fromlpnid, LotAttributeDTO skulot, string tolpnid, string tocaseid, string tolocid, decimal qty, IWmsWorkContext unity, WHConfigQueryDTO wh = null, bool convertPackQty = false, ReceivingSkuDTO receivingInfo = null)
        {
            // Holds a resource key naming which input decided the quantity (SKU, case or LPN). It
            // stays empty when no source filter is given, and it is later used in the
            // over-quantity message and passed to ReceiptOperationNew.
            var modifyPackQty = string.Empty;
            var unitofworkScm = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var _repo = unity.Resolve<CrudRepositoryBase>();
            var inBoundFuncService = unity.Resolve<InboundFunction>();
            var inCommonService = unity.Resolve<InboundCommonMethod>();

            //获取目的库位的库存
            if (!string.IsNullOrEmpty(tolocid))
            {
                // The caller passes a location ID. It is resolved here and replaced by the
                // location's LOC code, which is what is written to the history rows.
                var tolocidResult = unity.Resolve<CrudRepository<location>>().GetByID(tolocid);
                if (tolocidResult == null)
                {
                    return new List<ReceiptResult>() { new ReceiptResult() { ResultStatus = "N", msg = C.R(string.Format(C.R("InboundInfoService_000239"), tolocid)) } };
                }
                tolocid = tolocidResult.LOC;
            }

            // Loads every receipt header in asnids. If none match, the call fails before any
            // transaction is opened.
            var asns = _repo.GetByQuery<receipt>(q => asnids.Contains(q.RECEIPT_ID));
            if (asns.IsEmpty())
            {
                return new List<ReceivingResult>() { new ReceiptResult() { ResultStatus = "N", msg = C.R("InboundInfoService_000020") } };
            }

            // Loads all detail lines of the receipts. Lines that are already Received are only
            // dropped when one of the SKU, case or LPN filters below runs.
            var query = _repo.GetByQuery<receipt_detail>(q => asnids.Contains(q.RECEIPT_ID));

            List<ReceiptResult> resultlist = new List<ReceiptResult>();
            List<string> successAsnList = new List<string>();
            // In the two pass flow, asnReceivingResult sums what each receipt actually posted,
            // lineReceivingResult sums excess per receipt ID, and asnReceivingExcessQty holds
            // excess per history row GUID.
            Dictionary<string, decimal> asnReceivingResult = new Dictionary<string, decimal>();//每单实际入库
            Dictionary<string, decimal> lineReceivingResult = new Dictionary<string, decimal>();//每单超出数量
            Dictionary<string, decimal> asnReceivingExcessQty = new Dictionary<string, decimal>();//每行超出数量

            // Transaction on the scm context that wraps all posting. It is committed after
            // ExecuteReceiving and ReceiptOperationNew have run for every receipt.
            var dbjob = unitofworkScm.DataContext.Database.BeginTransaction();
            var committed = false;
            try
            {
                if (!string.IsNullOrEmpty(fromskuid))
                {
                    modifyPackQty = "InboundInfoService_000229";
                    // Maps the scanned SKU or barcode to the SKU IDs present on these receipts, so
                    // one barcode can match several lines.
                    List<string> skuidlist = CommonMethod.GetSkuIDByOrderSkuBarcode("IN", string.Join(",", asnids.ToArray()), string.Empty, fromskuid, unity, wh);
                    query = query.Where(q => skuidlist.Contains(q.SKU_ID) && q.RECEIPT_STATUS_SC != ReceiptStatus.Received).OrderBy(o => o.LINE_ID).ToList();
                }
                if (!string.IsNullOrEmpty(fromcaseid))
                {
                    query = query.Where(q => q.CASE_ID == fromcaseid && q.RECEIPT_STATUS_SC != ReceiptStatus.Received).OrderBy(o => o.LINE_ID).ToList();
                    // With a case filter, the requested qty is replaced by the remaining quantity
                    // of all matching lines: expected minus received minus rejected, divided by
                    // PACK_QTY when convertPackQty is set. For example, two lines with 10 and 5
                    // still open give qty 15.
                    var modifyPackQtyQueryDecimal = query.Sum(q => convertPackQty ? (q.EXPECTED_QTY / CommonMethod.GetDecValue(q.PACK_QTY)) - (q.RECEIVED_QTY / CommonMethod.GetDecValue(q.PACK_QTY)) - (q.REJECTED_QTY.GetValueOrDefault() / CommonMethod.GetDecValue(q.PACK_QTY)) : q.EXPECTED_QTY - q.RECEIVED_QTY - q.REJECTED_QTY.GetValueOrDefault());
                    qty = decimal.Parse(modifyPackQtyQueryDecimal.ToString());
                    modifyPackQty = "InboundInfoService_000231";
                }
                if (!string.IsNullOrEmpty(fromlpnid))
                {
                    query = query.Where(q => q.LPN_ID == fromlpnid && q.RECEIPT_STATUS_SC != ReceiptStatus.Received).OrderBy(o => o.LINE_ID).ToList();
                    // Same override for an LPN. If both a case and an LPN are given, the LPN sum
                    // is computed over lines already narrowed by the case, and it wins.
                    var modifyPackQtyQueryDecimal = query.Sum(q => convertPackQty ? (q.EXPECTED_QTY / CommonMethod.GetDecValue(q.PACK_QTY)) - (q.RECEIVED_QTY / CommonMethod.GetDecValue(q.PACK_QTY)) - (q.REJECTED_QTY.GetValueOrDefault() / CommonMethod.GetDecValue(q.PACK_QTY)) : q.EXPECTED_QTY - q.RECEIVED_QTY - q.REJECTED_QTY.GetValueOrDefault());
                    qty = decimal.Parse(modifyPackQtyQueryDecimal.ToString());
                    modifyPackQty = "InboundInfoService_000232";
                }

                // No open lines left after filtering: the call returns a single failure result.
                if (query == null || query.Count == 0)
                {
                    return new List<ReceiptResult>() { new ReceiptResult() { ResultStatus = "N", msg = C.R("InboundInfoService_000020") } };
                }
                // Secondary lot rows for the receipts, matched to each line later by RECEIPT_ID
                // and LINE_ID.
                var querys = _repo.GetByQuery<receipt_detail_lot>(q => asnids.Contains(q.RECEIPT_ID));

                // Owners come from the receipt headers' SKU_OWNER_ID, so the SKU and sku_loc
                // lookups below cover every owner or SKU pair these receipts can reference.
                List<string> ownerids = asns.Select(s => s.SKU_OWNER_ID).Distinct().ToList();
                List<string> skuids = query.Select(s => s.SKU_ID).Distinct().ToList();

                var skuquery = _repo.GetByQuery<sku>(q => ownerids.Contains(q.OWNER_ID) && skuids.Contains(q.SKU_ID));
                var locquery = _repo.GetByQuery<sku_loc>(q => ownerids.Contains(q.OWNER_ID) && skuids.Contains(q.SKU_ID));

                var inHistory = new List<receipt_detail_history>();
                foreach (var id in asnids)
                {
                    var asn = asns.FirstOrDefault(f => f.RECEIPT_ID == id);

                    //判断单据状态
                    var error = inCommonService.ReceiptStatusValidate(asn.RECEIPT_ID, unity);
                    if (!string.IsNullOrEmpty(error))
                    {
                        resultlist.Add(new ReceiptResult() { ResultStatus = "N", msg = $"{asn.RECEIPT_ID},{error}" });
                        break;
                    }
                    //检查入库单的状态，是否能进行入库
                    try
                    {
                        inBoundFuncService.CheckReceiptStatus(unity, asn.RECEIPT_ID, ReceiptStep.Receiving);
                    }
                    catch (Exception ex)
                    {
                        resultlist.Add(new ReceiptResult() { ResultStatus = "N", msg = $"{asn.RECEIPT_ID},{ex.Message}" });
                        break;
                    }

                    //变更前的SKU收货规则
                    var beforerulemodel = CacheMethod.GetSetting("SYS-10018", asn.OWNER_ID, unity);

                    //获取默认的时间格式
                    var systemdefaultrulemodel = CacheMethod.GetSetting("SYS-10011", asn.OWNER_ID, unity);
                    //将页面的数据添加到收货表中
                    var currentReceiptDetailList = query.Where(w => w.RECEIPT_ID == asn.RECEIPT_ID);
                    if (currentReceiptDetailList.Any())
                    {
                        //自动生成LpnId
                        if (receivingInfo == null) receivingInfo = new ReceivingSkuDTO();
                        // An LPN is generated at most once per call. receivingInfo is shared
                        // across receipts, so after the first receipt LpnId is set and later
                        // receipts reuse it.
                        if ((receivingInfo.AutoGenLpn && string.IsNullOrEmpty(receivingInfo.LpnId)))
                        {
                            unity.Resolve<CrudRepository<lpn>>();
                            var maxlpnid = _nextNumberGenService.GenNextNumStr("LPN_ID", 1, null, wh);
                            if (maxlpnid.Count != 1)
                            {
                                resultlist.Add(new ReceiptResult() { ResultStatus = "N", msg = $"{asn.RECEIPT_ID},{C.R("InboundInfoService_000234")}" });
                                // The error is recorded and the loop moves on. Because resultlist
                                // is no longer empty, every later line loop breaks at once and the
                                // method returns this error.
                                continue;
                            }
                            receivingInfo.LpnId = maxlpnid[0];
                        }
                        if (receivingInfo.AutoGenLpn && !string.IsNullOrEmpty(receivingInfo.LpnId) && tolpnid != receivingInfo.LpnId)
                        {
                            tolpnid = receivingInfo.LpnId;
                        }

                        foreach (var detailmodel in currentReceiptDetailList)
                        {
                            // Any earlier failure, from this receipt or a previous one, stops
                            // building further history rows.
                            if (resultlist.Count > 0)
                                break;

                            decimal receivedqty = 0;
                            if (convertPackQty)
                            {
                                // Remaining quantity in packs. For example, with EXPECTED 120,
                                // RECEIVED 24, REJECTED 0 and PACK_QTY 12, the result is 10 - 2 -
                                // 0 = 8 packs. The ToString and Parse round trip re-reads the
                                // decimal from its text form.
                                receivedqty = (decimal)(((detailmodel.EXPECTED_QTY / CommonMethod.GetDecValue(detailmodel.PACK_QTY)) - (detailmodel.RECEIVED_QTY / CommonMethod.GetDecValue(detailmodel.PACK_QTY)) - (detailmodel.REJECTED_QTY / CommonMethod.GetDecValue(detailmodel.PACK_QTY))));
                                receivedqty = decimal.Parse(receivedqty.ToString());
                            }
                            else
                            {
                                receivedqty = detailmodel.EXPECTED_QTY.GetValueOrDefault() - detailmodel.RECEIVED_QTY.GetValueOrDefault() - detailmodel.REJECTED_QTY.GetValueOrDefault();
                            }
                            // Lines with nothing left to receive, or over-received, are skipped.
                            if (receivedqty <= 0)
                                continue;

                            //执行入库
                            var model = new receipt_detail_history();
                            // A new GUID per row makes it the key for that row's excess in
                            // asnReceivingExcessQty. It is how the excess is matched back to the
                            // row in the posting pass.
                            model.GUID = Guid.NewGuid().ToString("N");
                            //将detailmodel的信息赋值给enetity
                            WmsAutoMapper.Mapper.Map(detailmodel, model);
                            //添加 如果有二级属性 添加二级属性到实体信息里
                            var lotModel = querys.FirstOrDefault(d => d.RECEIPT_ID == asn.RECEIPT_ID && d.LINE_ID == detailmodel.LINE_ID);
                            // Lot attributes are mapped after the detail, so where both carry a
                            // field, the lot row's value ends up on the history row.
                            WmsAutoMapper.Mapper.Map(lotModel, model);
                            //Update Receiving information (New => Received/Partial Received)
                            model.RECEIVED_QTY = receivedqty;

                            //明细为新单的时候(防止多次点收货按钮导致日期变更)
                            if (detailmodel.RECEIPT_STATUS_SC != ReceiptStatus.New)
                            {
                                // For lines already past New, the mapped receipt date is cleared,
                                // and the date rules below then assign a fresh one.
                                model.RECEIPT_DATE = null;
                            }

                            if (convertPackQty)
                            {
                                // Converts packs back to units. In the example above, 8 packs
                                // times 12 gives RECEIVED_QTY 96.
                                model.RECEIVED_QTY = (model.RECEIVED_QTY * CommonMethod.GetDecValue(detailmodel.PACK_QTY));
                            }

                            var skuModel = skuquery.FirstOrDefault(f => f.OWNER_ID == detailmodel.SKU_OWNER_ID && f.SKU_ID == detailmodel.SKU_ID);
                            var skulocmodel = locquery.FirstOrDefault(f => f.OWNER_ID == detailmodel.SKU_OWNER_ID && f.SKU_ID == detailmodel.SKU_ID);
                            // The detail's own location is used first, else
                            // InboundFunction.GetReceivingLoc picks one from the SKU and sku_loc
                            // settings. A non-empty tolocid, other than the literal "null",
                            // overrides both.
                            model.LOC = string.IsNullOrEmpty(detailmodel.LOC) ? inBoundFuncService.GetReceivingLoc(unity, null, skuModel, skulocmodel) : detailmodel.LOC;
                            model.LOC = string.IsNullOrEmpty(tolocid) || tolocid.Equals("null") ? model.LOC : tolocid;
                            model.LPN_ID = string.IsNullOrEmpty(tolpnid) ? detailmodel.LPN_ID : tolpnid;
                            model.CASE_ID = string.IsNullOrEmpty(tocaseid) ? detailmodel.CASE_ID : tocaseid;
                            // A caller-supplied weight only sets the per-unit value, and the total
                            // is left as mapped. Otherwise the total is per-unit times received
                            // units, so NET_WGT 0.5 with 96 units gives 48. Gross weight and
                            // volume below follow the same pattern.
                            if (receivingInfo.NetWgt != null) model.NET_WGT = receivingInfo.NetWgt;
                            else
                            {
                                model.NET_WGT = detailmodel.NET_WGT;
                                model.TOTAL_NET_WGT = detailmodel.NET_WGT * model.RECEIVED_QTY;//总净重只由明细+系统计算出来
                            }

                            if (receivingInfo.GrossWgt != null) model.GROSS_WGT = receivingInfo.GrossWgt;
                            else
                            {
                                model.GROSS_WGT = detailmodel.GROSS_WGT;
                                model.TOTAL_GROSS_WGT = detailmodel.GROSS_WGT * model.RECEIVED_QTY;//总毛重只由明细+系统计算出来
                            }

                            if (receivingInfo.Volume != null) model.VOLUME = receivingInfo.Volume;
                            else
                            {
                                model.VOLUME = detailmodel.VOLUME;
                                model.TOTAL_VOLUME = detailmodel.VOLUME * model.RECEIVED_QTY;//总体积只由明细+系统计算出来
                            }
                            model.LENGTH = detailmodel.LENGTH;
                            model.WIDTH = detailmodel.WIDTH;
                            model.HEIGHT = detailmodel.HEIGHT;

                            //LOT 更新指定属性
                            if (skulot != null)
                                inBoundFuncService.LotAttributeUpdate(skulot, model);

                            //验证
                            if (!string.IsNullOrEmpty(systemdefaultrulemodel.VALUE.Trim()))//判断日期格式是否输入
                            {
                                //日期验证是否为时间格式
                                try
                                {
                                    var a = Convert.ToDateTime(DateTime.Now.ToString(systemdefaultrulemodel.VALUE));
                                }
                                catch
                                {
                                    throw new BusinessException("SYS-10011" + C.R("InboundInfoService_000235"));
                                }
                                model.RECEIPT_DATE = model.RECEIPT_DATE != null ? DateTime.Parse(DateTime.Parse(model.RECEIPT_DATE.ToString()).ToString(systemdefaultrulemodel.VALUE)) : DateTime.Parse(DateTime.Now.ToString(systemdefaultrulemodel.VALUE));
                            }

                            // With SYS-10018 set to Y, a missing date is filled with now, and a
                            // receipt date whose calendar day is before today is rejected. The
                            // comparison is date only, so an earlier time today passes.
                            if (beforerulemodel != null && beforerulemodel.VALUE == "Y")
                            {
                                if (model.RECEIPT_DATE == null || model.RECEIPT_DATE.Value == DateTime.MinValue)
                                {
                                    if (!string.IsNullOrEmpty(systemdefaultrulemodel.VALUE.Trim()))//判断日期格式是否输入
                                        model.RECEIPT_DATE = DateTime.Parse(DateTime.Now.ToString(systemdefaultrulemodel.VALUE));//收货日期
                                    else
                                        model.RECEIPT_DATE = DateTime.Now;//收货日期
                                }

                                var d = Convert.ToDateTime(CommonMethod.GetDateTimeValue(model.RECEIPT_DATE).ToString("yyyy-MM-dd"));
                                var currenttime = Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd"));
                                if (d < currenttime)
                                {
                                    throw new BusinessException(C.R("InboundInfoService_000201"));
                                }
                            }
                            else
                            {
                                if (model.RECEIPT_DATE == null)
                                    model.RECEIPT_DATE = DateTime.Now;
                            }

                            //进行SKU的收货验证规则验证（收货于明细表，收货验证定义与头表）
                            var result = inBoundFuncService.ReceivingRuleCheck(unity, model);

                            //如果验证不通过，则返回验证信息
                            var errorResult = result.FirstOrDefault(f => f.IS_OK == "N");
                            if (errorResult != null)
                            {
                                resultlist.Add(new ReceiptResult() { ResultStatus = "N", msg = $"{asn.RECEIPT_ID},{errorResult.ERROR_MSG}" });
                                break;
                            }

                            var yResult = result.FirstOrDefault(f => f.IS_OK == "Y");
                            if (yResult != null)
                            {
                                // Each row has a fresh GUID, so every row gets its own entry. The
                                // per-receipt total in lineReceivingResult adds up the excess of
                                // all rows of that receipt.
                                if (asnReceivingExcessQty.ContainsKey(model.GUID))
                                {
                                    asnReceivingExcessQty[model.GUID] = CommonMethod.GetDecPlus(asnReceivingExcessQty[model.GUID], yResult.ExcessQty);
                                }
                                else
                                {
                                    asnReceivingExcessQty.Add(model.GUID, yResult.ExcessQty);
                                }
                                if (lineReceivingResult.ContainsKey(asn.RECEIPT_ID))
                                {
                                    lineReceivingResult[asn.RECEIPT_ID] = CommonMethod.GetDecPlus(lineReceivingResult[asn.RECEIPT_ID], yResult.ExcessQty);
                                }
                                else
                                {
                                    lineReceivingResult.Add(asn.RECEIPT_ID, yResult.ExcessQty);
                                }

                            }
                            // The row is queued, not saved. Nothing is written to stock until the
                            // posting pass below.
                            inHistory.Add(model);
                        }
                    }
                }

                if (resultlist.Count > 0)
                {
                    // Only the first failure is reported, and no ExecuteReceiving has run at this
                    // point.
                    return new List<ReceiptResult>() { resultlist.FirstOrDefault() };
                }

                //执行库存计算
                var totalQty = convertPackQty ? inHistory.Sum(s => s.RECEIVED_QTY / CommonMethod.GetDecValue(s.PACK_QTY)) : inHistory.Sum(s => s.RECEIVED_QTY);

                // The request may exceed what is open only by the excess of the receipt that
                // lineReceivingResult enumerates last. For example, 8 open plus 2 excess allows
                // qty up to 10, while 11 returns the over-quantity message built from
                // modifyPackQty.
                if (qty > totalQty + (lineReceivingResult.Count > 0 ? lineReceivingResult.LastOrDefault().Value : 0))
                {
                    return new List<ReceivingResult>() { new ReceiptResult() { ResultStatus = "N", msg = string.Format(C.R("InboundInfoService_000242"), modifyPackQty) } };
                }

                // Only receipts that produced at least one row are posted. result2 also tells the
                // loop when it has reached the last such receipt.
                var result2 = inHistory.Select(s => s.RECEIPT_ID).Distinct().ToList();


                foreach (var id in asnids)
                {
                    if (!result2.Contains(id))
                        continue;
                    successAsnList.Add(id);
                    var asn = asns.FirstOrDefault(f => f.RECEIPT_ID == id);

                    var detaillot = inHistory.Where(w => w.RECEIPT_ID == id);

                    var receivingdetail = query.Where(w => w.RECEIPT_ID == id).ToList();
                    var receivingdetaillot = querys.Where(w => w.RECEIPT_ID == id).ToList();

                    foreach (var receivingitem in detaillot)
                    {
                        //合单的时候存储原单的信息
                        decimal excessqty = 0;//超收数量
                        // Excess is added only while posting the receipt that brings
                        // successAsnList up to result2's count, which is the last receipt with
                        // rows in asnids order. Earlier receipts post their open quantity only.
                        if (successAsnList.Count == result2.Count)
                        {
                            //只有一行的时候（excess的只会有一行）
                            excessqty = asnReceivingExcessQty.ContainsKey(receivingitem.GUID) ? asnReceivingExcessQty[receivingitem.GUID] : 0;
                            receivingitem.RECEIVED_QTY = CommonMethod.GetDecPlus(receivingitem.RECEIVED_QTY, excessqty);
                        }

                        // A row is capped at the quantity still requested. For example, with qty 4
                        // and a row of 8, only 4 is posted. actualQty keeps the uncapped 8, so qty
                        // drops to -4 and the loops stop.
                        var actualQty = receivingitem.RECEIVED_QTY.Value;
                        if (convertPackQty)
                        {
                            actualQty = (receivingitem.RECEIVED_QTY / receivingitem.PACK_QTY).Value;
                            if (actualQty > qty)
                            {
                                receivingitem.RECEIVED_QTY = (qty * receivingitem.PACK_QTY).Value;
                            }
                        }
                        else if (actualQty > qty)
                        {
                            receivingitem.RECEIVED_QTY = qty;
                        }

                        var detailmodel = receivingdetail.FirstOrDefault(f => f.RECEIPT_ID == id && f.LINE_ID == receivingitem.RECEIPT_LINE_ID);
                        var detaillotmodel = receivingdetaillot.FirstOrDefault(f => f.RECEIPT_ID == id && f.LINE_ID == receivingitem.RECEIPT_LINE_ID);
                        var skumodel = skuquery.FirstOrDefault(f => f.OWNER_ID == receivingitem.SKU_OWNER_ID && f.SKU_ID == receivingitem.SKU_ID);
                        // Posts the row against its original detail and lot line, passing the
                        // excess so it is booked with this row.
                        inBoundFuncService.ExecuteReceiving(unity, unitofworkScm, asn, detailmodel, detaillotmodel, receivingitem, skumodel, null, null, null, wh, null, excessqty);

                        // A receiving weight is written to LPN_UDF1 of receivingInfo.LpnId for
                        // every posted row.
                        if (receivingInfo.LpnWeight != null)
                        {
                            //回写收货称重
                            var lpnmodel = _repo.GetByID<lpn>(receivingInfo.LpnId);
                            lpnmodel.LPN_UDF1 = receivingInfo.LpnWeight.Value.ToString();
                            _repo.Update(lpnmodel);
                        }

                        if (asnReceivingResult.ContainsKey(id))
                        {
                            // Accumulates what was actually posted per receipt. This total is
                            // reported as TotalReceivedQty at the end.
                            asnReceivingResult[id] = CommonMethod.GetDecPlus(asnReceivingResult[id], receivingitem.RECEIVED_QTY);
                        }
                        else
                        {
                            asnReceivingResult.Add(id, receivingitem.RECEIVED_QTY.Value);
                        }

                        qty -= actualQty;

                        if (qty <= 0) break;
                    }
                    // The header status is recomputed from this receipt's detail lines before
                    // ReceiptOperationNew records the operation.
                    asn.RECEIPT_STATUS_SC = inCommonService.GetReceiptStatus(asn.RECEIPT_ID, unity, receivingdetail);
                    //入库操作
                    inCommonService.ReceiptOperationNew(asn.RECEIPT_ID, string.Empty, "BaseInfoService_000062", string.Empty, modifyPackQty, unity, unitofworkScm, null);
                    // Once the requested quantity is used up, later receipts are not posted and
                    // stay out of successAsnList.
                    if (qty <= 0) break;
                }
                // The unit of work is committed before the transaction. Setting committed
                // afterwards separates errors that need a rollback from errors that happen after
                // the data is saved.
                unitofworkScm.Commit(true);
                dbjob.Commit();
                committed = true;

                //自动添加质检或上架
                foreach (var id in successAsnList)
                {
                    inCommonService.UpdateReceiptStatusAsync(id, ReceiptStep.Receiving, wh, false);
                    var p = inHistory.Where(w => w.RECEIPT_ID == id).ToList();
                    if (p.Count > 0)
                    {
                        inBoundFuncService.AutoAddQcOrPutaway(id, "", "", p, null, "RECEIVING", wh, null, null);
                    }
                }
            }
            catch (Exception ex)
            {
                // Before the commit, any exception rolls back and becomes the single failure
                // result. After the commit, exceptions are dropped and the method goes on to
                // report the receipts.
                if (!committed)
                {
                    dbjob.Rollback();
                    return new List<ReceivingResult>() { new ReceiptResult() { ResultStatus = "N", msg = ex.Message } };
                }
            }
            finally
            {
                // The transaction is disposed on every exit, including the early returns inside
                // try.
                dbjob.Dispose();
            }

            #region 获取返回信息
            if (asnids.Count > 0)
            {
                // unity is replaced by the container UnityTool.GetUnityContainer returns for wh,
                // and the receipt statuses below are read through it after the commit.
                unity = UnityTool.GetUnityContainer(ref wh);
                var asnwyuery = unity.Resolve<CrudRepository<receipt>>().GetByQuery(q => asnids.Contains(q.RECEIPT_ID));
                foreach (var id in asnids)
                {
                    var asn = asnwyuery.FirstOrDefault(f => f.RECEIPT_ID == id);
                    var rr = new ReceiptResult();
                    rr.ReceiptID = asn.RECEIPT_ID;
                    rr.Status = asn.RECEIPT_STATUS_SC.ToString();
                    var syscode = CommonMethod.GetSysCodeDictonary("ReceiptStatus", unity, null);
                    // The ReceiptStatus code is translated to display text through the system code
                    // dictionary. When no dictionary is returned, the raw status is shown.
                    rr.ChnStatus = syscode == null ? asn.RECEIPT_STATUS_SC.ToString() : syscode[asn.RECEIPT_STATUS_SC.ToString()];
                    // Receipts that were skipped or not reached report 0 received but are still
                    // listed with ResultStatus Y.
                    rr.TotalReceivedQty = asnReceivingResult.ContainsKey(asn.RECEIPT_ID) ? asnReceivingResult[asn.RECEIPT_ID] : 0;
                    rr.ResultStatus = "Y";
                    resultlist.Add(rr);
                }
            }

            #endregion

            // One success entry per requested receipt, in asnids order.
            return resultlist;
        }
    }
}
