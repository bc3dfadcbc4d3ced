/*
 * Checks per-owner rules on whether a receipt detail may be edited, builds a receipt-detail edit
 * model, reads and adjusts receipt-detail LPN rows, and runs allocation and picking for chosen
 * stockup lines of a shipping order. CheckEditControl finds the owner's setting for the receipt
 * type, chooses the OMS or EDI control list by order source, and passes it to EditControl, which
 * throws a business exception when the change is not allowed. UpdateSourceLpnQty finds one LPN
 * row, copies it into an edit DTO carrying the new palletized quantity, and hands it to a
 * palletizing processor. AllocateAndPick locks each requested line, builds pick details from
 * stockup rows, then runs allocation and picking inside one database transaction.
 */
using System;
using System.Linq;
using FunctionStatusProxyService;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.DTO;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Edit;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using System.Transactions;
using C = Quantum.FrameWorkCore.WebUI.C;
using static AutoMapper.Mapper;
using System.Collections.Generic;
using static AutoMapper.Execution.ExpressionBuilder;
using SCM.WMS7.DTO.Query;
using Panda.DynamicWebApi.Attributes;
using static System.Transactions.TransactionManager;
using System.Threading;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common.Processor;
using Enumerable = System.Linq.Enumerable;
using SCM.WMS7.DTO.Api.Procedure;
using System.Data;
using Quantum.Applications.GlobalNumber.IService;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.Service.ExcelImport.Export;
using SCM.WMS7.Service;
using SCM.WMS7.Service.FileIO.ExportOptions;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.DTO.Edit.Import;
using NuGet.Packaging;
using SCM.WMS7.DTO.Enum.FZC;
using SCM.WMS7.DTO.Api.Json.GSP_GSP_IB_BI;
using Newtonsoft.Json;
using Quantum.FrameWorkCore.Reflection;
using SCM.WMS7.DTO.Api.Json;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using AllocationProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.AllocationProcessor;
using PickProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.PickProcessor;

namespace SCM.WMS7.Service
{
    public partial class InboundInfoService : BaseService, IInboundInfoService
    {
        #region 属性
        //公共依赖对象
        Quantum.Framework.IWmsWorkContext unity;


        #endregion

        #region 方法
        /// <summary>
        /// Returns normally when the edit is allowed or no rule applies, and signals a refused edit
        /// only by throwing a business exception from EditControl.
        /// </summary>
        public void CheckEditControl(Quantum.Framework.IWmsWorkContext unity, string ownerId, string orderType, string orderFrom, EnumEditControl editControl,
            ReceiptDetailEditDTO oldModel = null, ReceiptDetailEditDTO newModel = null, bool IsOrderInsert = false)
        {
            // A new order is being inserted, so none of the edit rules apply.
            if (IsOrderInsert)
            {
                return;
            }

            List<owner_rp_setting> ownerRpSettingsList = unity.Resolve<CacheOwnerInfo>().GetOwnerRpSettings(ownerId);

            // An owner with no settings, or no row for this receipt type, has no restriction and
            // the edit goes through.
            if (ownerRpSettingsList == null) return;
            owner_rp_setting ownerRpSetting = ownerRpSettingsList.FirstOrDefault(q => q.RECEIPT_TYPE_SC == orderType);

            if (ownerRpSetting == null) return;

            // Each control list is a comma-separated string of integer enum values, so "1,3"
            // becomes [1, 3]; an empty setting gives an empty list, which allows nothing. A
            // non-numeric entry makes Convert.ToInt32 throw.
            List<int> settingEditOMSCtls = string.IsNullOrEmpty(ownerRpSetting.OMS_EDIT_CONTROL) ? new List<int>() : ownerRpSetting.OMS_EDIT_CONTROL.Split(',').ToList().ConvertAll(p => Convert.ToInt32(p));
            List<int> settingEditEDICtls = string.IsNullOrEmpty(ownerRpSetting.EDI_EDIT_CONTROL) ? new List<int>() : ownerRpSetting.EDI_EDIT_CONTROL.Split(',').ToList().ConvertAll(p => Convert.ToInt32(p));

            // Only the exact values "FromOms" and "FromEdi" are checked; any other source returns
            // without a check.
            if (orderFrom == "FromOms")
            {
                EditControl(settingEditOMSCtls, ownerId, orderType, orderFrom, editControl, oldModel, newModel);
            }
            else if (orderFrom == "FromEdi")
            {
                EditControl(settingEditEDICtls, ownerId, orderType, orderFrom, editControl, oldModel, newModel);
            }
        }

        /// <summary>
        /// Works in two modes: for ReceiptEditAndNoEditWhenZero it compares old and new models
        /// field by field, and for any other control it only checks that the control value is in
        /// the list.
        /// </summary>
        private void EditControl(List<int> settingEditCtls, string ownerId, string orderType, string orderFrom, EnumEditControl editControl,
            ReceiptDetailEditDTO oldModel = null, ReceiptDetailEditDTO newModel = null)
        {
            // Source label used only in the error message.
            string orderFromCN = "FromOms".Equals(orderFrom) ? "OMS" : C.R("InboundInfoService_000011");

            // compareFields collects the fields that must not change, and editFieldsOfTip builds
            // the matching text for the message.
            if (editControl == EnumEditControl.ReceiptEditAndNoEditWhenZero)
            {
                List<string> compareFields = new List<string>();
                string editFieldsOfTip = string.Empty;

                // If this flag is set, only quantity and SKU are locked; otherwise every property
                // of ReceiptDetailEditDTO is locked.
                if (settingEditCtls.Contains((int)EnumEditControl.ReceiptEditAndNoEditWhenZero))
                {
                    editFieldsOfTip = C.R("InboundInfoService_000350");
                    compareFields.Add("EXPECTED_QTY");
                    compareFields.Add("SKU_ID");
                }
                else
                {
                    editFieldsOfTip = C.R("InboundInfoService_000351");
                    List<string> allFieldsList = ReflectionTool.GetPropertyInfosFromCache(typeof(ReceiptDetailEditDTO)).Select(p => p.Name).ToList();
                    compareFields.AddRange(allFieldsList);
                }

                // EditAndNoEditWhenZero releases EXPECTED_QTY again. For example, a list holding
                // both flags leaves only SKU_ID compared, while a list holding only
                // EditAndNoEditWhenZero compares every property except the quantity.
                if (settingEditCtls.Contains((int)EnumEditControl.EditAndNoEditWhenZero))
                {
                    compareFields.Remove("EXPECTED_QTY");
                    editFieldsOfTip += C.R("InboundInfoService_000352");
                }
                else
                {
                    editFieldsOfTip += C.R("InboundInfoService_000353");
                }

                // Audit fields and ORIGINAL_QTY never count as a change, whatever the flags.
                List<string> exceptFields = new List<string>() { "CREATED_BY", "CREATED_DATE", "UPDATED_BY", "UPDATED_DATE", "ORIGINAL_QTY"  };
                compareFields = compareFields.Where(p => !exceptFields.Contains(p)).ToList();

                var diffFields = CommonMethod.CompareDiffFields(oldModel, newModel, compareFields.ToArray());

                // A single differing field is enough to refuse the edit.
                if (diffFields.Count > 0)
                    throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(C.R("InboundInfoService_000354"), ownerId, orderType, orderFromCN, editFieldsOfTip));
            }
            else
            {
                // Plain permission check: the requested control must be listed in the owner's
                // setting.
                if (!settingEditCtls.Contains((int)editControl))
                    throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(C.R("InboundInfoService_000354"), ownerId, orderType, orderFromCN, CacheOwnerInfo.editControlTipDic[editControl]));
            }
        }

        /// <summary>
        /// Maps the detail, lot and UDF rows onto one DTO in that order, so a member shared by two
        /// sources keeps the value from the later map.
        /// </summary>
        private ReceiptDetailEditDTO GenerateReceiptDetailEditDTO(Quantum.Framework.IWmsWorkContext unity, receipt_detail receiptDetailModel, receipt_detail_lot receiptDetailLotModel, receipt_detail_udf receiptDetailUdfModel)
        {
            ReceiptDetailEditDTO receiptDetailEditDTO = new ReceiptDetailEditDTO();

            WmsAutoMapper.Mapper.Map(receiptDetailModel, receiptDetailEditDTO);
            WmsAutoMapper.Mapper.Map(receiptDetailLotModel, receiptDetailEditDTO);
            WmsAutoMapper.Mapper.Map(receiptDetailUdfModel, receiptDetailEditDTO);
            return receiptDetailEditDTO;
        }

        public List<receipt_detail_lpn> GetReceiptDetailLpns(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters seachParameters)
        {
            // Sorting newest-update-first happens after paging, so it orders only the rows of the
            // returned page.
            var result = unity.Resolve<CrudRepository<receipt_detail_lpn>>().GetByPage(seachParameters).OrderByDescending(x => x.UPDATED_DATE);
            return result.ToList();
        }
        /// <summary>
        ///  修改来源入库单LPN 占用库存
        /// </summary>
        /// <param name="sourceLpn">原LPN牌号</param>
        /// <param name="sourceReceiptId">原入库单号</param>
        /// <param name="sourceReceiptLineId">原入库单行项</param>
        /// <param name="skuId">sku</param>
        /// <param name="palletizedQty">占用数量</param>
        public void UpdateSourceLpnQty(string sourceLpn, string sourceReceiptId, decimal sourceReceiptLineId, string skuId, decimal? palletizedQty, bool IsAppendQtyByLpn, bool IsDeduct, string DeductAddLpn = null)
        {
            #region 1.查找来源入库单LPN明细
            // Without DeductAddLpn the row is matched by receipt, line, SKU and LPN.
            var repSourceReceiptDetailLpns = unity.Resolve<CrudRepository<receipt_detail_lpn>>();
            receipt_detail_lpn sourceReceiptDetailLpn = null;
            if (string.IsNullOrEmpty(DeductAddLpn))
            {
                sourceReceiptDetailLpn = repSourceReceiptDetailLpns.GetByQuery(x => x.RECEIPT_ID == sourceReceiptId && x.RECEIPT_LINE_ID == sourceReceiptLineId && x.SKU_ID == skuId && x.LPN_ID == sourceLpn, true).FirstOrDefault();
            }
            #endregion

            #region 2.按扣减追加LPN查找明细
            // With DeductAddLpn the row must also have RDL_UDF4 equal to it; the found row then
            // gets RDL_UDF4 cleared and LPN_ID replaced by DeductAddLpn before being copied into
            // the DTO.
            if (!string.IsNullOrEmpty(DeductAddLpn))
            {
                sourceReceiptDetailLpn = repSourceReceiptDetailLpns.GetByQuery(x => x.RECEIPT_ID == sourceReceiptId && x.RECEIPT_LINE_ID == sourceReceiptLineId && x.SKU_ID == skuId && x.LPN_ID == sourceLpn && x.RDL_UDF4 == DeductAddLpn, true).FirstOrDefault();

                if (sourceReceiptDetailLpn != null)
                {
                    sourceReceiptDetailLpn.RDL_UDF4 = "";
                    sourceReceiptDetailLpn.LPN_ID = DeductAddLpn;
                }
            }
            #endregion

            #region 3.保存、修改
            // When no row matches, the method does nothing and raises no error.
            if (sourceReceiptDetailLpn != null)
            {
                List<ReceiptDetailLpnEditDTO> receiptDetailLpnEditDTOs = new List<ReceiptDetailLpnEditDTO>();
                ReceiptDetailLpnEditDTO receiptDetailLpnEditDTO = new ReceiptDetailLpnEditDTO();
                receiptDetailLpnEditDTO.RECEIPT_ID = sourceReceiptDetailLpn.RECEIPT_ID;
                receiptDetailLpnEditDTO.RECEIPT_LINE_ID = sourceReceiptDetailLpn.RECEIPT_LINE_ID;
                receiptDetailLpnEditDTO.PALLETIZED_QTY = sourceReceiptDetailLpn.PALLETIZED_QTY;
                receiptDetailLpnEditDTO.LPN_ID = sourceReceiptDetailLpn.LPN_ID;
                receiptDetailLpnEditDTO.PRODUCE_DATE = sourceReceiptDetailLpn.PRODUCE_DATE;
                receiptDetailLpnEditDTO.EXPIRE_DATE = sourceReceiptDetailLpn.EXPIRE_DATE;
                receiptDetailLpnEditDTO.TALLY_GROUP_ID = sourceReceiptDetailLpn.TALLY_GROUP_ID;
                receiptDetailLpnEditDTO.TALLY_RULES_ID = sourceReceiptDetailLpn.TALLY_RULES_ID;
                receiptDetailLpnEditDTO.LOT_ATTR01 = sourceReceiptDetailLpn.LOT_ATTR01;
                receiptDetailLpnEditDTO.RDL_UDF1 = sourceReceiptDetailLpn.RDL_UDF1;
                receiptDetailLpnEditDTO.PRODUCE_DATE = sourceReceiptDetailLpn.PRODUCE_DATE;
                receiptDetailLpnEditDTO.EXPIRE_DATE = sourceReceiptDetailLpn.EXPIRE_DATE;
                receiptDetailLpnEditDTO.RDL_UDF4 = sourceReceiptDetailLpn.RDL_UDF4;
                receiptDetailLpnEditDTO.SKU_ID = sourceReceiptDetailLpn.SKU_ID;
                // Replaces the row's PALLETIZED_QTY copied earlier, so the processor receives the
                // caller's quantity, which may be null.
                receiptDetailLpnEditDTO.PALLETIZED_QTY = palletizedQty;
                receiptDetailLpnEditDTOs.Add(receiptDetailLpnEditDTO);

                // The processor is built from UnityTool's container, not from the unity field, and
                // Init must run before the flags and data are set.
                var processor = new SCM.WMS7.Service.Common.Processor.DetailProcessor.PalletizedProcessor(UnityTool.GetUnityContainer());
                processor.Init(sourceReceiptId, sourceReceiptLineId);
                processor.IsDeduct = IsDeduct;
                processor.IsAppendQtyByLpn = IsAppendQtyByLpn;
                // Only this LPN row is processed; the source detail is not updated.
                processor.IsUpdateSourceDetail = false;
                processor.SetOptions(new ReceiptOptions { SyncUpdateOrder = true, Operate = C.R("InboundInfoService_000155") });
                processor.SetProcessData(receiptDetailLpnEditDTOs);
                processor.Exceute();
            }
            #endregion
        }

        /// <summary>
        /// dic maps stockup LINE_ID to the quantity to pick on that line; only its keys pick which
        /// stockup rows of orderid are processed.
        /// </summary>
        public void AllocateAndPick(decimal nqty, string orderid, Dictionary<decimal, decimal> dic, Quantum.Framework.IWmsWorkContext _unity)
        {
            // One named lock scope per call, tied to the warehouse, with a 180000 ms
            // (three-minute) expiry; disposal at the end of the using block ends it.
            using (QuantumLockManagerProxy qlock = QuantumLockManagerProxy.GetQuantumLockManager("AllocateAndPick"))
            {
                qlock.SetWhId(_unity.GetWhGid());
                qlock.SetExpireTime(180000);

                //初始化锁
                foreach (var item in dic)
                {
                    // Takes a separate lock for each order and line pair before any data is read,
                    // so another call for the same lines cannot run in between.
                    qlock.Init(orderid, item.Key, QuantumLockManagerProxy.LockCondition.RetyThreeTimes);
                    qlock.Lock();
                }

                List<decimal> ptdlinelist = dic.Select(x => x.Key).ToList();
                var repstokup = unity.Resolve<CrudRepository<shipping_stockup_detail>>();
                var repso = unity.Resolve<CrudRepository<shipping_order>>();
                var repsod = unity.Resolve<CrudRepository<shipping_order_detail>>();

                var ststokup = repstokup.GetByQuery(x => x.SHIPPING_ORDER_ID == orderid && ptdlinelist.Contains(x.LINE_ID)).ToList();
                var so = repso.GetByID(orderid);
                var sods = repsod.GetByQuery(x => x.SHIPPING_ORDER_ID == orderid).ToList();

                var pro2 = _unity.Resolve<SCM.WMS7.Service.Common.Processor.StockupProcessor>();
                var psko = _unity.Resolve<SCM.WMS7.Service.Common.Processor.OrderProcessor.StockupProcessor>();
                var plala = _unity.Resolve<AllocationProcessor>();
                var pplap = _unity.Resolve<PickProcessor>();

                var uow = _unity.Resolve<UnitOfWork<scmwmsContext>>();
                var cord = _unity.Resolve<SCM.WMS7.Service.Common.Cache.CacheShippingOrderRelatedData>();
                // The order is registered in the related-data cache, which the stockup and pick
                // processors then share.
                cord.Register(so.SHIPPING_ORDER_ID);
                // All writes run in one ReadCommitted transaction on the unit of work's context.
                using (var trans = uow.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
                {
                    try
                    {
                        var td = new List<ShippingPickDetailQueryDTO>();
                        var so2 = new List<ShippingWaveStockupDTO>();

                        psko.SetRelatedData(cord);

                        foreach (var sitem in ststokup)
                        {
                            decimal nq = 0;
                            // The requested quantity is taken from dic; otherwise
                            // CommonMethod.GetDecReduce of the stockup and picked quantities is
                            // used.
                            if (dic.ContainsKey(sitem.LINE_ID))
                            {
                                nq = dic[sitem.LINE_ID];
                            }
                            else
                                nq = CommonMethod.GetDecReduce(sitem.STOCKUP_QTY, sitem.PICKED_QTY);
                            ShippingWaveStockupDTO sw = AutoMapperTool.Map<shipping_stockup_detail, ShippingWaveStockupDTO>(sitem);
                            sw.PICKED_QTY = nq;
                            so2.Add(sw);
                            // The order detail is matched by ORDER_LINE_ID and given to pro2,
                            // which turns this one DTO into pick detail rows.
                            shipping_order_detail d = sods.FirstOrDefault(x => x.LINE_ID == sitem.ORDER_LINE_ID);
                            pro2.SetProcessData(d, true, true);
                            td.AddRange(pro2.GeneratePickDetail(new List<ShippingWaveStockupDTO> { sw }));
                        }

                        // Allocation runs first on the generated pick details, and its PickDetails
                        // output, with the stockup rows, becomes the input of the pick processor.
                        plala.SkipStep = OrderOptionStep.Pick;
                        plala.IsUsedNewUpdateOrder = true;
                        pplap.SetRelatedData(cord);
                        pplap.SetOptions(new ShippingOrderOptions() { IsNotReloadDetail = true });
                        pplap.SkipStep = OrderOptionStep.Pick;
                        pplap.SetIsProcessIgnoreStatus(true);
                        pplap.IsUsedNewUpdateOrder = true;
                        plala.SetProcessData(td);
                        plala.Exceute(so.SHIPPING_ORDER_ID);
                        pplap.SetStockups(so2, ststokup);
                        pplap.SetProcessData(plala.PickDetails);
                        pplap.Exceute(so.SHIPPING_ORDER_ID);
                        // The unit of work saves inside the open transaction before the
                        // transaction commits; reversing this order would commit before the
                        // changes are written.
                        uow.Commit(true);
                        trans.Commit();
                    }
                    catch (Exception)
                    {
                        // A failure in rollback or reset is only logged, so the original exception
                        // is rethrown by throw with its stack intact.
                        try
                        {
                            trans.Rollback();
                            uow.Reset();
                        }
                        catch (Exception ex2) { LogEx.LogDebug(ex2.Message); }
                        throw;
                    }

                }
            }
        }

        #endregion 方法
    }
}
