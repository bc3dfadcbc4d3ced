/*
 * Holds part of the inbound receipt service: existence checks for receipts and their detail
 * history, a per-line manual full-upload sync, edit-control checks on receipt details, and a
 * combined allocate-and-pick run for a shipping order. The sync splits the line ids and runs one
 * save per line through the task factory, collecting one SyncResult each. The edit check reads the
 * owner, order type and order source from RpSettingControl and compares old and new detail DTOs
 * built by GenerateReceiptDetailEditDTO. AllocateAndPick locks each requested stockup line, builds
 * pick details, then runs allocation and picking inside one database transaction.
 */
using Microsoft.CSharp;
using Newtonsoft.Json;
using Quantum.Applications;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.Contract.WMS7.IService;
using SCM.Message.Sdk;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.QueryResult;
using SCM.WMS7.Model.Core;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.MessaageStream;
using SCM.WMS7.Service.Common.MessaageStream.AsyncModel;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.Service;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 入库单信息服务
    /// </summary>
    public partial class InboundInfoService : BaseService, IService.IInboundInfoService
    {

        /// <summary>
        /// 单据检查
        /// </summary>
        /// <param name="order"></param>
        /// <param name="receiptId"></param>
        private void CheckExist(receipt order, string receiptId)
        {
            // A missing receipt is reported as a BusinessException naming the receipt id that was
            // looked up.
            if (order == null)
                throw new BusinessException(string.Format(C.R("{0}[{1}]数据不存在或已删除"), C.R("RECEIPT_ID"), receiptId));
        }

        /// <summary>
        /// 单据检查
        /// </summary>
        /// <param name="receipt"></param>
        /// <param name="rdhs"></param>
        /// <param name="guids"></param>
        private void CheckDetailHistoryExist(receipt receipt, List<receipt_detail_history> rdhs, List<string> guids)
        {
            // Only the counts are compared; the message lists requested GUIDs with no matching
            // history row, e.g. requested a,b,c with rows for a and c reports b.
            if (rdhs.Count != guids.Count)
                throw new BusinessException(string.Format(C.R("{0}[{1}]{2}[{3}]数据不存在或已删除"), C.R("RECEIPT_ID"), receipt.RECEIPT_ID, C.R("RECEIPT_LINE_ID"),
                    guids.Except(rdhs.Select(n => n.GUID)).ToList().Plain(100, ",")));
        }

        /// <summary>
        /// WMS端手动上传全量接口
        /// </summary>
        /// <param name="id"></param>
        /// <param name="lineids"></param>
        /// <param name="wh"></param>
        /// <returns></returns>
        public List<SyncResult> InterfaceSyncReset(string id, string lineids, SCM.RoleManage.DTO.WHConfigQueryDTO wh = null)
        {
            // wh is passed by reference so this call can replace it before it is handed to every
            // per-line save below.
            UnityTool.GetUnityContainer(ref wh);
            List<SyncResult> RtnList = new List<SyncResult>();
            var logContent = string.Empty;
            // Each comma-separated entry becomes one unit of work and yields one SyncResult.
            var args = lineids.Split(',');
            if (args == null || args.Length == 0)
            {
                return RtnList;
            }
            //多线程同步
            List<IAsyncResult> asyncResults = new List<IAsyncResult>();
            var listthread = new List<object>();
            var listdele = new List<SaveWHDelegate>();
            Array.ForEach(args, line =>
            {
                SaveWHDelegate saveWHDlgTask = new SaveWHDelegate(SaveInterfaceSyncReset);
                listthread.Add(line);
                listdele.Add(saveWHDlgTask);
            });
            //执行多线程
            RtnList = MultiTaskFactory.GetResult<object, SyncResult>(CommonMethod.ThreadExecLimit<string>(listthread, false, 1), (object item, int index) => {
                return SaveInterfaceSyncReset(item, UserContext.GetLoginUser(), UserContext.GetUserSessionID(), wh);
            });
            return RtnList;
        }

        #region 工具

        /// <summary>
        /// 检查编辑控制
        /// </summary>
        /// <param name="editControl">编辑控制</param>
        /// <param name="oldModel">原实例</param>
        /// <param name="newModel">实例</param>
        private void CheckEditControl(EnumEditControl editControl, ReceiptDetailEditDTO oldModel = null, ReceiptDetailEditDTO newModel = null)
        {
            // When no setting control is loaded the check is skipped and every edit is allowed.
            if (RpSettingControl != null)
            {
                var settingEditCtls = RpSettingControl.Setting;
                var ownerId = RpSettingControl.OwnerId;
                var orderType = RpSettingControl.OrderType;
                var orderFrom = RpSettingControl.OrderFrom;
                EditControl(settingEditCtls, ownerId, orderType, orderFrom, editControl, oldModel, newModel);              
            }
        }
        /// <summary>
        /// 检查编辑控制
        /// </summary>
        /// <param name="editControl">编辑控制</param>
        /// <param name="oldModel">原实例</param>
        /// <param name="newModel">实例</param>
        private void EditControl(List<int> settingEditCtls, string ownerId, string orderType, string orderFrom, EnumEditControl editControl, ReceiptDetailEditDTO oldModel = null, ReceiptDetailEditDTO newModel = null)
        {
            // An order source of exactly "FromOms" is shown as OMS in the message; any other
            // source uses the resource text.
            string fromDes = orderFrom == "FromOms" ? "OMS" : C.R("InboundInfoService_000011");
            if (editControl == EnumEditControl.OtherFields)
            {

                List<string> editFields = new List<string>();
                string desc = string.Empty;
                // With OtherFields enabled only EXPECTED_QTY and SKU_ID are compared; otherwise
                // every property of ReceiptDetailEditDTO is.
                if (settingEditCtls.Contains((int)EnumEditControl.OtherFields))
                {
                    desc = C.R("InboundInfoService_000350");
                    editFields.Add("EXPECTED_QTY");
                    editFields.Add("SKU_ID");
                }
                else
                {
                    desc = C.R("InboundInfoService_000351");
                    var listProps = ReflectionTool.GetPropertyInfosFromCache(typeof(ReceiptDetailEditDTO));
                    var proFields = listProps.Select(p => p.Name).ToList();
                    editFields.AddRange(proFields);
                }

                // NotEditQty takes EXPECTED_QTY out of the compared fields and adds its own text
                // to the message.
                if (settingEditCtls.Contains((int)EnumEditControl.NotEditQty))
                {
                    editFields.Remove("EXPECTED_QTY");
                    desc += C.R("InboundInfoService_000352");
                }
                else
                {
                    desc += C.R("InboundInfoService_000353");
                }

                // Audit fields and ORIGINAL_QTY are never compared, so changes to them never
                // trigger the exception.
                List<string> exceptFields = new List<string>() { "CREATED_BY", "CREATED_DATE", "UPDATED_BY", "UPDATED_DATE", "ORIGINAL_QTY" };
                editFields = editFields.Where(p => !exceptFields.Contains(p)).ToList();

                // Example: settings holding OtherFields and NotEditQty leave only SKU_ID, so
                // changing SKU_ID throws while changing EXPECTED_QTY does not.
                var diffFields = CommonMethod.CompareDiffFields(oldModel, newModel, editFields.ToArray());

                if (diffFields.Count > 0)
                    throw new BusinessException(string.Format(C.R("InboundInfoService_000354"), ownerId, orderType, fromDes, desc));
            }
            else if (!settingEditCtls.Contains((int)editControl))
            {
                throw new BusinessException(string.Format(C.R("InboundInfoService_000354"), ownerId, orderType, fromDes, CacheOwnerInfo.editControlTipDic[editControl]));
            }
        }

        /// <summary>
        /// 生成收货明细编辑DTO
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="receiptDetailModel">收货明细实例</param>
        /// <param name="receiptDetailLotModel">收货明细批次实例</param>
        /// <param name="receiptDetailUdfModel">收货明细批次自定义实例</param>
        /// <returns></returns>
        private ReceiptDetailEditDTO GenerateReceiptDetailEditDTO(IWmsWorkContext unity, receipt_detail receiptDetailModel, receipt_detail_lot receiptDetailLotModel, receipt_detail_udf receiptDetailUdfModel)
        {
            var editDTO = new ReceiptDetailEditDTO();

            // The three sources are mapped in this order onto one DTO; if more than one maps the
            // same member, the later source's value is what remains.
            WmsAutoMapper.Mapper.Map(receiptDetailModel, editDTO);
            WmsAutoMapper.Mapper.Map(receiptDetailLotModel, editDTO);
            WmsAutoMapper.Mapper.Map(receiptDetailUdfModel, editDTO);
            return editDTO;
        }

        #endregion 工具

        /// <summary>
        /// 分配+拣货
        /// </summary>
        /// <param name="nqty"></param>
        /// <param name="orderid"></param>
        /// <param name="dic"></param>
        /// <returns></returns>
        public void AllocateAndPick(decimal nqty, string orderid, Dictionary<decimal, decimal> dic, IWmsWorkContext _unity)
        {
            // The lock manager is named "AllocateAndPick", scoped to the warehouse and held for
            // the whole using block, so the transaction below runs while the line locks are held.
            using (FunctionStatusProxyService.QuantumLockManagerProxy qu = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("AllocateAndPick", null, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait, null, null, null))
            {
                qu.SetWhId(CommonMethod.GetWhGid(_unity));
                qu.SetExpireTime(180000);
                // Each dictionary key is a stockup line id; one lock per order and line is taken,
                // retrying as the RetyThreeTimes condition directs.
                foreach (var item in dic)
                {
                    qu.Init(orderid, item.Key, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes, null, null);
                    qu.Lock();
                }

                var ptdlinelist = dic.Select(x => x.Key).ToList();
                CrudRepository<shipping_stockup_detail> cr = unity.Resolve<CrudRepository<shipping_stockup_detail>>();
                var cording = unity.Resolve<CrudRepository<shipping_order>>();
                var cordingdetail = unity.Resolve<CrudRepository<shipping_order_detail>>();
                // Only stockup lines of this order whose LINE_ID is a key of dic are loaded.
                List<shipping_stockup_detail> stockuplist = cr.GetByQuery(x => x.SHIPPING_ORDER_ID == orderid && ptdlinelist.Contains(x.LINE_ID));
                var order = cording.GetByID(orderid);
                var orderdlist = cordingdetail.GetByQuery(x => x.SHIPPING_ORDER_ID == orderid);
                var splservice = unity.Resolve<SCM.WMS7.Service.Common.Processor.StockupProcessor>();
                var stuservice = unity.Resolve<SCM.WMS7.Service.Common.Processor.OrderProcessor.StockupProcessor>();
                var allocser = unity.Resolve<SCM.WMS7.Service.Common.Processor.OrderProcessor.AllocationProcessor>();
                var pickpro = unity.Resolve<PickProcessor>();
                var unitWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
                var cache = unity.Resolve<CacheShippingOrderRelatedData>();
                // The order is registered in the shared cache, which the stockup processor and the
                // pick processor are later given through SetRelatedData.
                cache.Register(order.SHIPPING_ORDER_ID);
                // The transaction covers allocation and picking; both unitWork.Commit and
                // ts.Commit are needed for the changes to persist.
                var ts = unitWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted);
                try
                {
                    #region 生成拣货明细

                    var qtpist = new List<ShippingPickDetailQueryDTO>();

                    var waveToSql = new List<ShippingWaveStockupDTO>();

                    stuservice.SetRelatedData(cache);

                    foreach (var sitem in stockuplist)
                    {
                        decimal toPickedQty = default(decimal);
                        // The dictionary value is the quantity to pick on that line; without one
                        // the remaining STOCKUP_QTY minus PICKED_QTY is used.
                        if (dic.ContainsKey(sitem.LINE_ID))
                        {
                            toPickedQty = dic[sitem.LINE_ID];
                        }
                        else
                        {
                            toPickedQty = CommonMethod.GetDecReduce(sitem.STOCKUP_QTY, sitem.PICKED_QTY);
                        }

                        ShippingWaveStockupDTO stupitem = sitem.Map<ShippingWaveStockupDTO>();
                        stupitem.PICKED_QTY = toPickedQty;
                        waveToSql.Add(stupitem);
                        // The stockup line is tied to its order detail through ORDER_LINE_ID
                        // before pick details are generated for it.
                        var orderitem = orderdlist.FirstOrDefault(x => x.LINE_ID == sitem.ORDER_LINE_ID);

                        splservice.SetProcessData(orderitem, true, true, null, true);

                        // Pick details are generated one stockup line at a time and collected into
                        // one list for allocation.
                        qtpist.AddRange(splservice.GeneratePickDetail(new List<ShippingWaveStockupDTO>() { stupitem }, false, true, false, decimal.Zero));
                    }

                    #endregion 生成拣货明细
                    #region 流程

                    // Both processors skip the Pick order step and use the newer order update
                    // path.
                    allocser.SkipStep = OrderOptionStep.Pick;
                    allocser.IsUsedNewUpdateOrder = true;
                    pickpro.SetRelatedData(cache);
                    pickpro.SetOptions(new SCM.WMS7.Service.Common.Processor.ShippingOrderOptions { IsNotReloadDetail = true });
                    pickpro.SkipStep = OrderOptionStep.Pick;
                    pickpro.SetIsProcessIgnoreStatus(true);
                    pickpro.IsUsedNewUpdateOrder = true;

                    allocser.SetProcessData(qtpist);

                    // Allocation must run before picking because pickpro reads
                    // allocser.PickDetails, which allocation fills.
                    allocser.Exceute(order.SHIPPING_ORDER_ID);

                    // The pick processor receives both the DTOs carrying the quantities to pick
                    // and the loaded stockup rows.
                    pickpro.SetStockups(waveToSql, stockuplist);

                    pickpro.SetProcessData(allocser.PickDetails);

                    pickpro.Exceute(order.SHIPPING_ORDER_ID);

                    unitWork.Commit(true);
                    ts.Commit();
                    #endregion 流程
                }
                catch (Exception ex)
                {
                    // Rollback and reset errors are only logged at debug level so they do not hide
                    // the original failure.
                    try
                    {
                        ts.Rollback();
                        unitWork.Reset();
                    }
                    catch (Exception e)
                    {
                        LogEx.LogDebug(e.Message);
                    }
                    // The original exception is rethrown with its stack trace after the rollback.
                    throw;
                }
                finally
                {
                    // The transaction is disposed whether the work committed or failed.
                    ts.Dispose();
                }
            }
        }


    }
}
