/*
 * Posts palletized receipt lines (LPN rows) into stock one line at a time, each in its own child
 * container, unit of work and database transaction. For each line it loads the receipt and rejects
 * closed or cancelled ones. It then resolves the SKU, the inbound validation rule, the SKU
 * location, the lot template lines, and the receipt detail and detail lot. From these it builds a
 * receipt history record, marks the LPN row as received, runs the receiving rule check and then
 * performs the receiving. Each line commits or rolls back on its own, so one failing line leaves
 * the other lines in place, and every line yields one SyncResult.
 */
using Quantum.FrameWorkCore.CommonModels;
using SCM.RoleManage.DTO;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.EntityFrameworkCore.Extensions;
using Quantum.FrameWorkCore.EntityFrameworkCore.Utilities;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Model;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Agent;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Cores;
using SCM.WMS7.DTO.Customizing.Common;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.EXTRAIN;
using SCM.WMS7.DTO.Manual;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.SerialBarcod;
using SCM.WMS7.DTO.SerialNumberMapping;
using SCM.WMS7.DTO.Stock;
using SCM.WMS7.DTO.VmiReceipt;
using SCM.WMS7.DTO.Warehosue;
using SCM.WMS7.DynamiclInterface.Contract.AdviceLogic.Manual;
using SCM.WMS7.DynamiclInterface.Contract.Interface;
using SCM.WMS7.DynamiclInterface.Contract.IService;
using SCM.WMS7.DynamiclInterface.Contract.Verification;
using SCM.WMS7.Model.Enums;
using SCM.WMS7.Model.Estimate;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.ValueObjects;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.WebAPI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service
{
    public partial class InboundInfoService : BaseService, IInboundInfoService
    {
        /// <summary>
        /// Expects obj to be a List&lt;receipt_detail_lpn&gt;, because it is cast with "as" and
        /// then enumerated directly. whUnity, when given, picks the warehouse used to build each
        /// child container.
        /// </summary>
        public List<SyncResult> PalletizedReceivingLines(object obj, DTO_LOGIN_USER_INFO loginUser, string userssid, WHConfigQueryDTO whUnity = null)
        {
            // Runs once before the loop, so every line is processed under the same login user and
            // session id.
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            List<SyncResult> resultlist = new List<SyncResult>();

            string errmsg = string.Empty;
            List<receipt_detail_lpn> list = obj as List<receipt_detail_lpn>;
            foreach (var info in list)
            {
                // These caches are created fresh for every LPN line, so nothing is shared between
                // lines. Within one iteration each lookup below misses the cache and reads from
                // the repository.
                Dictionary<string, sku> dicSku = new Dictionary<string, sku>();
                Dictionary<string, receipt_detail> dicReceiptDetail = new Dictionary<string, receipt_detail>();
                Dictionary<string, receipt_detail_lot> dicReceiptDetailLot = new Dictionary<string, receipt_detail_lot>();
                Dictionary<string, sku_loc> dicSkuLoc = new Dictionary<string, sku_loc>();
                Dictionary<string, validation_in_rule> dicValidationInRule = new Dictionary<string, validation_in_rule>();
                Dictionary<string, List<lot_template_detail>> dicLotTemplateDetailLines = new Dictionary<string, List<lot_template_detail>>();

                // Reset for every line, so the null checks below always load the receipt and the
                // owner setting again.
                owner_work_setting ows = null;
                receipt receipt_model = null;
                // A child container per line gives each line its own scope. It is disposed at the
                // end of the iteration, whether the line succeeded or failed.
                using (var childscope = whUnity != null ? UnityTool.GetCreateChildContainer(whUnity) : UnityTool.GetCreateChildContainer())
                {
                    // Every service below is resolved from this one scope, so InboundFunction, the
                    // unit of work and the repository act on the same line's context.
                    var workContext = childscope.WorkContext as IWmsWorkContext;//新建workContext.new方式
                    var inbfun = workContext.Resolve<InboundFunction>();
                    var unitwork = workContext.Resolve<WMSUnitOfWork>();
                    var wmsRepository = workContext.Resolve<WMSCrudRepository>();
                    var whConfig = workContext.Resolve<WHConfigQueryDTO>();

                    // The transaction is opened on the unit of work's DbContext, so the repository
                    // update and the receiving writes below are undone together on rollback.
                    var transaction = unitwork.DataContext.Database.BeginTransaction();
                    try
                    {

                        if (receipt_model == null)
                        {
                            // The receipt is keyed by the LPN row's RECEIPT_ID, and its process
                            // record shares that key. A closed or cancelled receipt throws a
                            // BusinessException, which becomes an IS_OK = "N" result for this line
                            // only.
                            receipt_model = wmsRepository.GetByID<receipt>(info.RECEIPT_ID);
                            receipt_model.receipt_process = wmsRepository.GetByID<receipt_process>(info.RECEIPT_ID);
                            if (receipt_model.RECEIPT_STATUS_SC == CommonStatus.Closed)
                            {
                                throw new BusinessException(C.R("InboundInfoService_000177"));
                            }
                            else if (receipt_model.RECEIPT_STATUS_SC == CommonStatus.Cancelled)
                            {
                                throw new BusinessException(C.R("InboundInfoService_000178"));
                            }
                        }
                        if (ows == null)
                        {
                            ows = CacheMethod.GetSetting("SYS-10007", receipt_model.OWNER_ID);
                        }
                        // SKU lookups are keyed by (SKU_OWNER_ID, SKU_ID), so a blank SKU owner on
                        // the LPN row takes the receipt's SKU owner first.
                        if (string.IsNullOrEmpty(info.SKU_OWNER_ID))
                        {
                            info.SKU_OWNER_ID = receipt_model.SKU_OWNER_ID;
                        }
                        var skumodel = new sku();
                        if (dicSku.ContainsKey(info.SKU_ID) == true)
                        {
                            dicSku.TryGetValue(info.SKU_ID, out skumodel);
                        }
                        else
                        {
                            // The SKU rule is attached to the SKU because it is the first source
                            // of the validation rule id below.
                            skumodel = wmsRepository.GetByID<sku>(info.SKU_OWNER_ID, info.SKU_ID);
                            skumodel.sku_rule = wmsRepository.GetByID<sku_rule>(info.SKU_OWNER_ID, info.SKU_ID);
                            dicSku.Add(info.SKU_ID, skumodel);
                        }
                        // Rule precedence: the SKU rule's VALIDATION_IN_RULE_ID, then the owner's.
                        // If neither gives an id, this empty instance is what reaches
                        // ExecuteReceiving. If an id is found but no rule exists for it, the
                        // lookup result replaces the empty instance and is not cached.
                        validation_in_rule validation_in_rule_model = new validation_in_rule();
                        var validation_in_rule_id = string.Empty;
                        if (skumodel.sku_rule != null && !string.IsNullOrEmpty(skumodel.sku_rule.VALIDATION_IN_RULE_ID))
                        {
                            validation_in_rule_id = skumodel.sku_rule.VALIDATION_IN_RULE_ID;
                        }
                        if (string.IsNullOrEmpty(validation_in_rule_id))
                        {
                            var owner_model = wmsRepository.GetByID<owner>(info.OWNER_ID);//根据货主取验证规则
                            if (owner_model != null)
                            {
                                validation_in_rule_id = owner_model.VALIDATION_IN_RULE_ID;
                            }
                        }
                        if (!string.IsNullOrEmpty(validation_in_rule_id))
                        {
                            if (dicValidationInRule.ContainsKey(validation_in_rule_id) == true)
                            {
                                dicValidationInRule.TryGetValue(validation_in_rule_id, out validation_in_rule_model);
                            }
                            else
                            {
                                validation_in_rule_model = wmsRepository.GetByID<validation_in_rule>(validation_in_rule_id);
                                if (validation_in_rule_model != null)
                                {
                                    dicValidationInRule.Add(validation_in_rule_id, validation_in_rule_model);
                                }
                            }
                        }
                        var skuLoc = new sku_loc();
                        if (dicSkuLoc.ContainsKey(info.SKU_ID) == true)
                        {
                            dicSkuLoc.TryGetValue(info.SKU_ID, out skuLoc);
                        }
                        else
                        {
                            // Keyed by the LPN row's OWNER_ID, not its SKU owner. The result may
                            // be null and is only used when a receiving location has to be
                            // computed.
                            skuLoc = wmsRepository.GetByID<sku_loc>(info.OWNER_ID, info.SKU_ID);
                            dicSkuLoc.Add(info.SKU_ID, skuLoc);
                        }
                        List<lot_template_detail> lotdelinelist = new List<lot_template_detail>();
                        if (dicLotTemplateDetailLines.ContainsKey(skumodel.LOT_TEMPLATE_ID) == true)
                        {
                            dicLotTemplateDetailLines.TryGetValue(skumodel.LOT_TEMPLATE_ID, out lotdelinelist);
                        }
                        else
                        {
                            // Lot template lines for the SKU's template. They are passed to
                            // ExecuteReceiving along with the SKU.
                            lotdelinelist = wmsRepository.GetByQuery<lot_template_detail>(d => d.LOT_TEMPLATE_ID == skumodel.LOT_TEMPLATE_ID);
                            dicLotTemplateDetailLines.Add(skumodel.LOT_TEMPLATE_ID, lotdelinelist);
                        }
                        // The receipt detail is found by (RECEIPT_ID, RECEIPT_LINE_ID).
                        // info.LINE_ID is the LPN row's own line number and is kept separately as
                        // RDL_LINE_ID.
                        var receipt_detail_model = new Model.Models.receipt_detail();
                        if (dicReceiptDetail.ContainsKey(info.RECEIPT_LINE_ID.ToString()) == true)
                        {
                            dicReceiptDetail.TryGetValue(info.RECEIPT_LINE_ID.ToString(), out receipt_detail_model);
                        }
                        else
                        {
                            receipt_detail_model = wmsRepository.GetByID<receipt_detail>(info.RECEIPT_ID, info.RECEIPT_LINE_ID);//入库单明细
                            dicReceiptDetail.Add(info.RECEIPT_LINE_ID.ToString(), receipt_detail_model);
                        }
                        var receipt_detail_lot_model = new receipt_detail_lot();
                        if (dicReceiptDetailLot.ContainsKey(info.RECEIPT_LINE_ID.ToString()) == true)
                        {
                            dicReceiptDetailLot.TryGetValue(info.RECEIPT_LINE_ID.ToString(), out receipt_detail_lot_model);
                        }
                        else
                        {
                            // The detail lot shares the receipt detail's key, so both refer to the
                            // same receipt line.
                            receipt_detail_lot_model = wmsRepository.GetByID<receipt_detail_lot>(info.RECEIPT_ID, info.RECEIPT_LINE_ID);//入库单批次明细
                            dicReceiptDetailLot.Add(info.RECEIPT_LINE_ID.ToString(), receipt_detail_lot_model);
                        }
                        // LOC takes the LPN row's LOC when it is not null. Otherwise it takes the
                        // _recevingLoc field when that is non-empty, and only then falls back to
                        // GetReceivingLoc. A null PALLETIZED_QTY counts as 0, and the totals are
                        // quantity times the detail's unit values. For example, 12 units with
                        // VOLUME 0.5 give TOTAL_VOLUME 6.
                        var receiptHisModel = new receipt_detail_history()
                        {
                            GUID = Guid.NewGuid().ToString("N"),
                            RECEIPT_ID = receipt_detail_model.RECEIPT_ID,
                            RECEIPT_LINE_ID = receipt_detail_model.LINE_ID,
                            RDL_LINE_ID = info.LINE_ID,
                            OWNER_ID = receipt_detail_model.OWNER_ID,
                            SKU_OWNER_ID = receipt_detail_model.SKU_OWNER_ID,
                            SKU_ID = receipt_detail_model.SKU_ID,
                            SKU_NAME = receipt_detail_model.SKU_NAME,
                            LOT = "",//收货批次和多批次没有关系
                            LOC = info.LOC == null ? (string.IsNullOrEmpty(_recevingLoc)? inbfun.GetReceivingLoc(workContext, null, skumodel, skuLoc) : _recevingLoc) : info.LOC, //验证规则中配置收货库位生成规范的情况，要特殊处理
                            LPN_ID = info.LPN_ID,
                            CASE_ID = info.CASE_ID,
                            KEY_LOT = "",
                            RECEIVED_QTY = info.PALLETIZED_QTY ?? 0,
                            PACK_ID = info.PACK_ID,
                            UOM_ID = info.UOM_ID,
                            EA_UOM_ID = info.EA_UOM_ID,
                            PACK_QTY = info.PACK_QTY,
                            LENGTH = receipt_detail_model.LENGTH,
                            WIDTH = receipt_detail_model.WIDTH,
                            HEIGHT = receipt_detail_model.HEIGHT,
                            VOLUME = receipt_detail_model.VOLUME,
                            GROSS_WGT = receipt_detail_model.GROSS_WGT,
                            NET_WGT = receipt_detail_model.NET_WGT,
                            UNIT_PRICE = receipt_detail_model.UNIT_PRICE,
                            LOT_ATTR01 = info.LOT_ATTR01,
                            LOT_ATTR02 = info.LOT_ATTR02,
                            LOT_ATTR03 = info.LOT_ATTR03,
                            LOT_ATTR04 = info.LOT_ATTR04,
                            LOT_ATTR05 = info.LOT_ATTR05,
                            LOT_ATTR06 = info.LOT_ATTR06,
                            LOT_ATTR07 = info.LOT_ATTR07,
                            LOT_ATTR08 = info.LOT_ATTR08,
                            LOT_ATTR09 = info.LOT_ATTR09,
                            LOT_ATTR10 = info.LOT_ATTR10,
                            LOT_ATTR11 = info.LOT_ATTR11,
                            LOT_ATTR12 = info.LOT_ATTR12,
                            LOT_ATTR13 = info.LOT_ATTR13,
                            LOT_ATTR14 = info.LOT_ATTR14,
                            LOT_ATTR15 = info.LOT_ATTR15,
                            LOT_ATTR16 = info.LOT_ATTR16,
                            LOT_ATTR17 = info.LOT_ATTR17,
                            LOT_ATTR18 = info.LOT_ATTR18,
                            LOT_ATTR19 = info.LOT_ATTR19,
                            LOT_ATTR20 = info.LOT_ATTR20,
                            LOT_ATTR21 = info.LOT_ATTR21,
                            LOT_ATTR22 = info.LOT_ATTR22,
                            LOT_ATTR23 = info.LOT_ATTR23,
                            LOT_ATTR24 = info.LOT_ATTR24,
                            LOT_ATTR25 = info.LOT_ATTR25,
                            LOT_ATTR26 = info.LOT_ATTR26,
                            LOT_ATTR27 = info.LOT_ATTR27,
                            LOT_ATTR28 = info.LOT_ATTR28,
                            LOT_ATTR29 = info.LOT_ATTR29,
                            LOT_ATTR30 = info.LOT_ATTR30,
                            FACTORY_CODE = info.FACTORY_CODE,
                            STORAGE_LOCATION = info.STORAGE_LOCATION,
                            EXTERNAL_LOT = info.EXTERNAL_LOT,
                            PRODUCE_DATE = info.PRODUCE_DATE,
                            EXPIRE_DATE = info.EXPIRE_DATE,
                            SKU_PROPERTY = info.SKU_PROPERTY,
                            VENDOR_ID = info.VENDOR_ID,
                            IS_EDI_SYNC_FLG = "N",
                            TOTAL_VOLUME = (info.PALLETIZED_QTY ?? 0) * receipt_detail_model.VOLUME,
                            TOTAL_GROSS_WGT = (info.PALLETIZED_QTY ?? 0) * receipt_detail_model.GROSS_WGT,
                            TOTAL_NET_WGT = (info.PALLETIZED_QTY ?? 0) * receipt_detail_model.NET_WGT,

                        };

                        // The detail's own receipt date is kept only while the detail is still New
                        // and carries a real date, not null or DateTime.MinValue. Any other case
                        // stamps the current time. For example, a New detail dated the previous
                        // day keeps that date, while a partly received detail gets now.
                        if (receipt_detail_model.RECEIPT_STATUS_SC == ReceiptStatus.New
                            && receipt_detail_model.RECEIPT_DATE != null && receipt_detail_model.RECEIPT_DATE.Value != DateTime.MinValue
                            && (receiptHisModel.RECEIPT_DATE == null || receiptHisModel.RECEIPT_DATE.Value == DateTime.MinValue))
                        {
                            receiptHisModel.RECEIPT_DATE = receipt_detail_model.RECEIPT_DATE;
                        }
                        else
                        {
                            receiptHisModel.RECEIPT_DATE = DateTime.Now;
                        }
                        // Audit fields are filled before the LPN row is updated below, because
                        // RECEIVED_BY is copied from this record's UPDATED_BY.
                        this.AutoFillModelData(receiptHisModel, workContext);
                        CommonMethod.ConvertNULL(receiptHisModel);

                        // The LPN row is re-read by (RECEIPT_ID, LINE_ID) instead of using the
                        // passed object. Its received flag, user and time are written inside this
                        // line's transaction, so a later failure rolls them back too.
                        var recipt_lpn = wmsRepository.GetByID<receipt_detail_lpn>(info.RECEIPT_ID, info.LINE_ID);
                        recipt_lpn.RECEIVED_BY = receiptHisModel.UPDATED_BY;
                        recipt_lpn.RECEIVED_DATE = DateTime.Now;
                        recipt_lpn.IS_RECEIVED = "Y";
                        wmsRepository.Update(recipt_lpn);

                        // Any rule row with IS_OK = "N" aborts the line, with a message of the SKU
                        // id followed by the first failing row's ERROR_MSG.
                        var receRule = inbfun.ReceivingRuleCheck(workContext, receiptHisModel);
                        if (receRule.FirstOrDefault(f => f.IS_OK == "N") != null)
                        {
                            throw new BusinessException(receipt_detail_model.SKU_ID + "," + receRule.FirstOrDefault(f => f.IS_OK == "N").ERROR_MSG);
                        }

                        // The excess quantity comes from the first passing rule row. It defaults
                        // to 0 when no row has IS_OK = "Y".
                        decimal eqty = receRule.FirstOrDefault(f => f.IS_OK == "Y") != null ? receRule.FirstOrDefault(f => f.IS_OK == "Y").ExcessQty : 0;//收货超差数量

                        #region 处理库存
                        // Performs the receiving with every object resolved above. The null
                        // arguments are inputs this flow does not supply, and the computed excess
                        // quantity is passed through.
                        inbfun.ExecuteReceiving(workContext, unitwork, receipt_model, receipt_detail_model, receipt_detail_lot_model, receiptHisModel, skumodel, lotdelinelist, null, validation_in_rule_model, whConfig, null, eqty, null);
                        #endregion

                        // The unit of work's changes are committed before the database
                        // transaction, so they land inside it. Only then does the line become
                        // permanent.
                        unitwork.Commit();
                        transaction.Commit();
                        // One success entry per line. DATA_LINE_ID carries the LPN row's LINE_ID,
                        // not the receipt detail line.
                        resultlist.Add(new SyncResult() { WH_ID = info.WH_ID, DATA_ID = info.RECEIPT_ID, DATA_LINE_ID = info.LINE_ID.ToString(), IS_OK = "Y", ERROR_MSG = "" });
                    }
                    catch (BusinessException bex)
                    {
                        // Business rule failures undo only this line. Their message is reported as
                        // is in ERROR_MSG, and processing moves on to the next line.
                        transaction.Rollback();
                        errmsg += bex.Message;
                        resultlist.Add(new SyncResult() { WH_ID = info.WH_ID, DATA_ID = info.RECEIPT_ID, DATA_LINE_ID = info.LINE_ID.ToString(), IS_OK = "N", ERROR_MSG = bex.Message });
                    }
                    catch (Exception ex)
                    {
                        // Unexpected errors also undo only this line. The serialized exception is
                        // written through InsertTxt, while the result carries just ex.Message.
                        transaction.Rollback();
                        CommonMethod.InsertTxt(ex.JsonSerializer());
                        var transID = LogEx.GetTransactionId();
                        errmsg = C.R("InboundInfoService_000179") + ":" + transID + ex.Message;
                        resultlist.Add(new SyncResult() { WH_ID = info.WH_ID, DATA_ID = info.RECEIPT_ID, DATA_LINE_ID = info.LINE_ID.ToString(), IS_OK = "N", ERROR_MSG = ex.Message });

                    }
                    finally
                    {
                        // Disposed on both the success path and the failure paths before the child
                        // scope closes.
                        transaction.Dispose();
                    }
                }
            }
            // The list has one entry per input row, in input order. An empty input list returns an
            // empty list.
            return resultlist;
        }
    }
}
