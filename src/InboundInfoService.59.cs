/*
 * Receives a batch of lines for one receipt and posts each line separately. It unpacks the payload
 * into detail and lot rows, then loads the receipt header, owner, SKU data, validation rules and
 * lot templates once in an outer child container. Each line then goes through the receiving
 * function in its own child container and ReadCommitted transaction, so a failing line is rolled
 * back and reported without undoing lines already committed. After the loop it records a receipt
 * operation on the outer unit of work and sends one message per detail row. It returns one
 * SyncResult per detail line, marked Y or N.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using SCM.WMS7.DTO.Search;
using SCM.WMS7.DTO.View;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.DTO.Edit;
using System.Data;
using System.Data.Common;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.DTO.Enum;
using SCM.Contract.ConvertValue;
using SCM.WMS7.Service.Tools;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
namespace SCM.WMS7.Service
{
    public partial class InboundInfoService : BaseService, IInboundInfoService
    {

        /// <summary>
        ///  处理接受数据
        /// </summary>
        private List<SyncResult> ReceivingLines(object obj, DTO_LOGIN_USER_INFO loginUser, string userssid, SCM.RoleManage.DTO.WHConfigQueryDTO wh = null, ReceiptOptions options = null)
        {
            // Sets the calling user before any container is created, so the scopes below run as
            // that user.
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            List<SyncResult> resultList = new List<SyncResult>();
            string resultMsg = string.Empty;
            // The payload must be a list of pairs: element 0 is a list of receipt_detail and
            // element 1 a list of receipt_detail_lot.
            List<List<object>> list = obj as List<List<object>>;
            List<receipt_detail> detailList = new List<receipt_detail>();
            List<receipt_detail_lot> detailLotList = new List<receipt_detail_lot>();

            // Flattens every pair into two lists. Lot rows are matched to details later by
            // RECEIPT_ID and LINE_ID, not by position in the lists.
            list.ForEach(p =>
            {
                detailList.AddRange(p[0] as List<receipt_detail>);
                detailLotList.AddRange(p[1] as List<receipt_detail_lot>);

            });

            // The whole batch is treated as one receipt, identified by the first detail row. First
            // throws when the payload holds no detail rows.
            string receiptid = detailList.First().RECEIPT_ID;


            // The outer scope holds the shared reference data and the final operation record. Each
            // line gets its own scope inside the loop.
            using (var scope = UnityTool.GetCreateChildContainer(ref wh))
            {
                var workcontext = scope.WorkContext as IWmsWorkContext;
                #region 数据准备

                var unitofwork = workcontext.Resolve<UnitOfWork<scmwmsContext>>();


                // Loaded untracked together with receipt_process. First throws if no receipt has
                // this id.
                var receipt = unitofwork.DataContext.receipts.Include(x => x.receipt_process).AsNoTracking()
                              .Where(w => w.RECEIPT_ID == receiptid).First();

                // A closed or cancelled receipt stops the whole batch before any line is touched,
                // so the exception leaves the method with no results.
                if (receipt.RECEIPT_STATUS_SC == CommonStatus.Closed)
                {
                    throw new BusinessException(C.R("InboundInfoService_000177"));
                }
                if (receipt.RECEIPT_STATUS_SC == CommonStatus.Cancelled)
                {
                    throw new BusinessException(C.R("InboundInfoService_000178"));
                }


                // Transport, trade partner and UDF rows are optional, so FirstOrDefault can yield
                // null for each.
                var receipt_transport = unitofwork.DataContext.receipt_transport.AsNoTracking().Where(w => w.RECEIPT_ID == receiptid).FirstOrDefault();
                var receipt_trade_partner = unitofwork.DataContext.receipt_trade_partner.AsNoTracking()
                                            .Where(w => w.RECEIPT_ID == receiptid).FirstOrDefault();

                var receipt_udf = unitofwork.DataContext.receipt_udf.AsNoTracking().Where(w => w.RECEIPT_ID == receiptid).FirstOrDefault();

                // The header and its side tables are mapped in turn into one shared DTO. That DTO
                // is passed to every line's receiving call.
                ReceiptEditDTO sendwork = new ReceiptEditDTO();
                WmsAutoMapper.Mapper.Map<receipt, ReceiptEditDTO>(receipt, sendwork);
                WmsAutoMapper.Mapper.Map<receipt_transport, ReceiptEditDTO>(receipt_transport, sendwork);
                WmsAutoMapper.Mapper.Map<receipt_trade_partner, ReceiptEditDTO>(receipt_trade_partner, sendwork);
                WmsAutoMapper.Mapper.Map<receipt_udf, ReceiptEditDTO>(receipt_udf, sendwork);


                // The setting is read once for the receipt owner and passed unchanged to every
                // line.
                var allowreceivingoversku = CacheMethod.GetSetting("SYS-10007", receipt.OWNER_ID, workcontext);

                string OwnerID = detailList.First().OWNER_ID;
                string skuOwnerID = detailList.First().SKU_OWNER_ID;
                // Owner and SKU owner come from the first line only. An empty SKU owner falls back
                // to the owner, e.g. OWNER_ID "A" with SKU_OWNER_ID "" gives skuOwnerID "A".
                skuOwnerID = string.IsNullOrEmpty(skuOwnerID) ? OwnerID : skuOwnerID;
                var skuids = detailList.Select(s => s.SKU_ID).Distinct().ToList();


                // Only an active owner is accepted. First throws if the owner is inactive or
                // missing.
                var owner = unitofwork.DataContext.owners.AsNoTracking().Where(w => w.OWNER_ID == OwnerID && w.IS_ACTIVE == "Y").First();
                // Loads only active SKUs whose ids appear in the batch. Unlike the other lookups,
                // this query does not use AsNoTracking.
                var skulist = unitofwork.DataContext.skus.Where(w => w.OWNER_ID == skuOwnerID && skuids.Contains(w.SKU_ID) && w.IS_ACTIVE == "Y").ToList();

                var skurulelist = unitofwork.DataContext.sku_rule.AsNoTracking().Where(w => w.OWNER_ID == skuOwnerID && skuids.Contains(w.SKU_ID)).ToList();
                var skuudflist = unitofwork.DataContext.sku_udf.AsNoTracking().Where(w => w.OWNER_ID == skuOwnerID && skuids.Contains(w.SKU_ID)).ToList();

                var skubarcodelist = unitofwork.DataContext.sku_barcode.AsNoTracking().Where(w => w.OWNER_ID == skuOwnerID && skuids.Contains(w.SKU_ID)).ToList();
                var skuaslist = unitofwork.DataContext.sku_alias.AsNoTracking().Where(w => w.OWNER_ID == skuOwnerID && skuids.Contains(w.SKU_ID)).ToList();


                var skuloclist = unitofwork.DataContext.sku_loc.AsNoTracking().Where(w => w.OWNER_ID == skuOwnerID && skuids.Contains(w.SKU_ID)).ToList();

                // Collects the rule ids of the batch's SKU rules plus the owner's rule, so the
                // per-line fallback to the owner rule finds its data in these lists. For example,
                // SKU rules {R1, R1} and owner rule R0 give {R1, R0}.
                var validationInRuleIds = skurulelist.Select(s => s.VALIDATION_IN_RULE_ID).Distinct().ToList();

                validationInRuleIds = validationInRuleIds.Union(new List<string>() { owner.VALIDATION_IN_RULE_ID }).ToList();

                // Rules, details and both filter tables are fetched once for all collected ids.
                // Each line then filters them in memory.
                var validationInRules = unitofwork.DataContext.validation_in_rule.AsNoTracking().Where(w => validationInRuleIds.Contains(w.VALIDATION_IN_RULE_ID))
                                        .ToList();
                var validationInRuleDetails = unitofwork.DataContext.validation_in_rule_detail.AsNoTracking().Where(w => validationInRuleIds.Contains(w.VALIDATION_IN_RULE_ID))
                                              .ToList();
                var validationInRuleOFilters = unitofwork.DataContext.validation_in_rule_order_filter.AsNoTracking().Where(w => validationInRuleIds.Contains(w.VALIDATION_IN_RULE_ID))
                                                .ToList();


                var validationInRuleSkuFilters = unitofwork.DataContext.validation_in_rule_sku_filter.AsNoTracking().Where(w => validationInRuleIds.Contains(w.VALIDATION_IN_RULE_ID))
                                                   .ToList();
                // Lot templates are gathered the same way: the batch SKUs' templates plus the
                // owner's template, without duplicates.
                var lottemplateids = skulist.Select(s => s.LOT_TEMPLATE_ID).Distinct().ToList();
                lottemplateids = lottemplateids.Union(new List<string>() { owner.LOT_TEMPLATE_ID }).ToList();

                var lotTemplateDetails = unitofwork.DataContext.lot_template_detail.AsNoTracking().Where(w => lottemplateids.Contains(w.LOT_TEMPLATE_ID)).ToList();

                #endregion
                // Each line resolves its own receiving function and unit of work from a fresh
                // child scope, so state from one line's work does not carry into the next.
                foreach (var item in detailList)
                {
                    using var innerscope = UnityTool.GetCreateChildContainer(ref wh);
                    var innerworkcontext = innerscope.WorkContext as IWmsWorkContext;
                    var receiving = innerworkcontext.Resolve<IInboundReceivingFunction>();

                    var unitofwork2 = innerworkcontext.Resolve<UnitOfWork<scmwmsContext>>();
                    // Declared with using, so the transaction is disposed at the end of each
                    // iteration whether the line succeeded or failed.
                    using var transation2 = unitofwork2.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted);
                    try
                    {

                        // Picks the lot row for this receipt and line. When no lot rows were sent
                        // at all, an empty receipt_detail_lot is passed instead.
                        var receiving_out_detail_lot = detailLotList != null && detailLotList.Count > 0 ?
                                                       detailLotList.Find(q => q.RECEIPT_ID == item.RECEIPT_ID && q.LINE_ID == item.LINE_ID) : new receipt_detail_lot();

                        // Matching uses the line's own SKU_OWNER_ID; an empty one falls back to
                        // the receipt owner, as when the lists were loaded.
                        var itemSkuOwnerID = string.IsNullOrEmpty(item.SKU_OWNER_ID) ? OwnerID : item.SKU_OWNER_ID;
                        var skumodel = skulist.FirstOrDefault(f => f.OWNER_ID == itemSkuOwnerID && f.SKU_ID == item.SKU_ID);
                        var skurule = skurulelist.FirstOrDefault(f => f.OWNER_ID == itemSkuOwnerID && f.SKU_ID == item.SKU_ID);
                        var skuudf = skuudflist.FirstOrDefault(f => f.OWNER_ID == itemSkuOwnerID && f.SKU_ID == item.SKU_ID);
                        var skubarcode = skubarcodelist.FirstOrDefault(f => f.OWNER_ID == itemSkuOwnerID && f.SKU_ID == item.SKU_ID);
                        var skualias = skuaslist.FirstOrDefault(f => f.OWNER_ID == itemSkuOwnerID && f.SKU_ID == item.SKU_ID);

                        // Merges the SKU and its rule, UDF, barcode and alias rows into one DTO
                        // for the receiving call.
                        SkuEditDTO skuEditDTO = new SkuEditDTO();
                        WmsAutoMapper.Mapper.Map<sku, SkuEditDTO>(skumodel, skuEditDTO);
                        WmsAutoMapper.Mapper.Map<sku_rule, SkuEditDTO>(skurule, skuEditDTO);
                        WmsAutoMapper.Mapper.Map<sku_udf, SkuEditDTO>(skuudf, skuEditDTO);
                        WmsAutoMapper.Mapper.Map<sku_barcode, SkuEditDTO>(skubarcode, skuEditDTO);
                        WmsAutoMapper.Mapper.Map<sku_alias, SkuEditDTO>(skualias, skuEditDTO);
                        // The SKU rule's own validation rule takes precedence. An empty id falls
                        // back to the owner's rule.
                        var validataionInRuleid = string.IsNullOrEmpty(skurule.VALIDATION_IN_RULE_ID) ? owner.VALIDATION_IN_RULE_ID : skurule.VALIDATION_IN_RULE_ID;


                        var validationInRule = validationInRules.FirstOrDefault(f => f.VALIDATION_IN_RULE_ID == validataionInRuleid);


                        // Only filters whose LINE_ID belongs to one of the chosen rule's detail
                        // lines are kept.
                        var validationInRuleDetail = validationInRuleDetails.Where(w => w.VALIDATION_IN_RULE_ID == validataionInRuleid).ToList();
                        var lineids = validationInRuleDetail.Select(s => s.LINE_ID).Distinct().ToList();

                        var validationInRuleOFilter = validationInRuleOFilters.Where(w => w.VALIDATION_IN_RULE_ID == validataionInRuleid && lineids.Contains(w.LINE_ID.Value)).ToList();

                        var validationInRuleSkuFilter = validationInRuleSkuFilters.Where(w => w.VALIDATION_IN_RULE_ID == validataionInRuleid && lineids.Contains(w.LINE_ID.Value)).ToList();



                        // Attaches the header loaded in the outer scope to the line before it is
                        // received.
                        item.receipt = receipt;
                        receiving.SetRecevingOptions(options);
                        // Lot template details are narrowed to the SKU's template. The SKU
                        // location row may be null when none exists.
                        receiving.Receiving(innerworkcontext, unitofwork2, receipt, item, receiving_out_detail_lot,
                                            owner, skumodel, skurule, lotTemplateDetails.Where(f => f.LOT_TEMPLATE_ID == skumodel.LOT_TEMPLATE_ID).ToList(),
                                            null, allowreceivingoversku, skuloclist.FirstOrDefault(f => f.OWNER_ID == itemSkuOwnerID && f.SKU_ID == item.SKU_ID),
                                             sendwork, skuEditDTO, validationInRule, validationInRuleDetail, validationInRuleOFilter, validationInRuleSkuFilter, wh, receivingInfo, _lotAttributeInfo);

                        // Saves the unit of work's changes and then commits the line's
                        // transaction, which together make the line's changes permanent.
                        unitofwork2.Commit(true);
                        transation2.Commit();
                        resultList.Add(new DTO.Other.SyncResult()
                        {
                            WH_ID = item.WH_ID,
                            DATA_ID = item.RECEIPT_ID,
                            DATA_LINE_ID = item.LINE_ID.ToString(),
                            IS_OK = "Y",
                            ERROR_MSG = ""

                        });
                    }
                    catch (BusinessException e)
                    {
                        // A business failure is logged and written to text, then the line's
                        // changes are reset and rolled back. A failure during rollback is only
                        // logged at debug level, so the loop continues with the next line.
                        LogEx.LogError(e);
                        CommonMethod.InsertTxt(JsonEx.JsonConvert.JsonSerializer(e), "", true);
                        try
                        {
                            unitofwork2.Reset();
                            transation2.Rollback();
                        }
                        catch (Exception e1)
                        {
                            LogEx.LogDebug(e1.Message);
                        }
                        resultMsg += e.Message;
                        // The business message goes straight into the line's result.
                        resultList.Add(new DTO.Other.SyncResult()
                        {
                            WH_ID = item.WH_ID,
                            DATA_ID = item.RECEIPT_ID,
                            DATA_LINE_ID = item.LINE_ID.ToString(),
                            IS_OK = "N",
                            ERROR_MSG = e.Message
                        });
                    }
                    catch (Exception e)
                    {
                        // Any other failure is handled the same way. The accumulated message
                        // carries a transaction id prefix, but the line result gets only the raw
                        // exception message.
                        LogEx.LogError(e);
                        CommonMethod.InsertTxt(JsonEx.JsonConvert.JsonSerializer(e), "", true);
                        try
                        {
                            unitofwork2.Reset();
                            transation2.Rollback();
                        }
                        catch (Exception e1)
                        {
                            LogEx.LogDebug(e1.Message);
                        }
                        var code = LogEx.GetTransactionId();
                        resultMsg = C.R("InboundInfoService_000179") + ":" + code + e.Message;
                        resultList.Add(new DTO.Other.SyncResult()
                        {
                            WH_ID = item.WH_ID,
                            DATA_ID = item.RECEIPT_ID,
                            DATA_LINE_ID = item.LINE_ID.ToString(),
                            IS_OK = "N",
                            ERROR_MSG = e.Message
                        });
                    }
                }


                // Runs after all lines, whatever their outcome, using the outer context's own unit
                // of work, which is committed separately from the per-line transactions.
                if (workcontext != null)
                {
                    #region 检查订单状态
                    var comm1 = workcontext.Resolve<InboundCommonMethod>();
                    var unitofwork3 = workcontext.Resolve<UnitOfWork<scmwmsContext>>();
                    comm1.ReceiptOperationNew(receiptid, string.Empty, nameof(C.BaseInfoService_000062), string.Empty, "InboundInfoService_000225", workcontext, unitofwork3, null);


                    unitofwork3.Commit(true);
                    #endregion
                }
                #region 发送日志
                // A message is sent for every detail row in the payload, including failed lines.
                // An exception stops the remaining sends but is only logged and does not change
                // the results.
                try
                {
                    Common.Processor.MessageCenter.ReceiptDetailDeclineMessage receiptMessage = new Common.Processor.MessageCenter.ReceiptDetailDeclineMessage(workcontext);
                    foreach (var item in list)
                    {
                        foreach (var detail in item[0] as List<receipt_detail>)
                        {
                            receiptMessage.Init(detail);
                            receiptMessage.Send();
                        }

                    }
                }
                catch (Exception e)
                {
                    LogEx.LogError(e);
                }
                #endregion
            }

            // Holds one entry per detail row, in payload order.
            return resultList;
        }

    }
}
