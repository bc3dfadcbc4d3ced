/*
 * Holds inbound-receipt operations for the warehouse service: expanding combination-SKU receipt
 * lines into component lines, checking whether an OMS-sourced receipt may be cancelled, setting a
 * workbench on receipts, updating a palletized LPN row and auto-palletizing receipts one by one.
 * Each method resolves its repositories and a unit of work from a container, changes entities
 * through the repositories and calls Commit to save. Auto-palletizing holds a named per-receipt
 * lock for the whole of its per-receipt work and returns one SyncResult per processed id, or fewer
 * when an exception escapes the loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AutoMapper;
using Quantum.Framework;
using SCM.Contract.Cloud.Extension;
using Quantum.Services;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Edit;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.Utility.Validator;
using Quantum.FrameWorkCore.Utility;
using SCM.WMS7.Service.Inbound;
using System.Linq.Expressions;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Common.Cache;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO;
using SCM.DTO.Menu;
using System.Threading;
using System.Web;
using SCM.RoleManage.Service.IService;
using SCM.WMS7.DTO.Setting;
using SCM.WMS7.DTO.Other.Download;
using SCM.WMS7.Service.Common.Report;
using SCM.WMS7.DTO.DefaultValue;
using SCM.Contract.WMS7.StatusEnum;
namespace SCM.WMS7.Service
{
    public partial class InboundInfoService : BaseService, IInboundInfoService
    {
        /// <summary>
        /// 处理组合商品
        /// </summary>
        public List<ReceiptDetailEditDTO> InitBomDetail(List<ReceiptDetailEditDTO> receiptDetailEditDTOs, IWmsWorkContext _unitybom)
        {
            // Every lookup here goes through the container passed in, not through one created in
            // this method.
            var _repo = _unitybom.Resolve<CrudRepositoryBase>();
            var cacheSetting = _unitybom.Resolve<CacheSysSetting>();
            // The setting key has to be registered with the cache before GetSetting can return it.
            cacheSetting.Register(null, new string[] { "SYS-10180" });
            var setting = cacheSetting.GetSetting("SYS-10180");
            // When the setting is missing or not exactly "Y", the caller gets the very same list
            // back, unchanged.
            if (setting == null || setting.VALUE != "Y")
            {
                return receiptDetailEditDTOs;
            }
            var skus = receiptDetailEditDTOs.Select(s => s.SKU_ID);
            // Only BOMs whose SPLIT_CONTORL contains the substring "10" are expanded; the match is
            // a substring test, not equality.
            List<bom> splitBoms = _repo.GetByQuery<bom>(p => skus.Contains(p.SKU_ID) && p.SPLIT_CONTORL.Contains("10"));

            if (splitBoms == null || splitBoms.Count == 0)
            {
                return receiptDetailEditDTOs;
            }
            var bomIDList = splitBoms.Select(d => d.BOM_ID);
            // Component rows for every selected BOM are loaded in one query and filtered per BOM
            // below.
            List<bom_detail> bomDetailList = _repo.GetByQuery<bom_detail>(p => bomIDList.Contains(p.BOM_ID));

            List<ReceiptDetailEditDTO> newreceiptDetailEditDTOs = new List<ReceiptDetailEditDTO>();
            var bomsku = splitBoms.Select(d => d.SKU_ID); //主sku的bom列表
                                                   //是组合的订单
            var newReceiptDetails = receiptDetailEditDTOs.FindAll(d => !bomsku.Contains(d.SKU_ID));
            if (newReceiptDetails != null && newReceiptDetails.Any())
            {
                newreceiptDetailEditDTOs.AddRange(newReceiptDetails);
            }
            //根据bom创建子级单据行
            splitBoms.ForEach(d =>
            {

                List<ReceiptDetailEditDTO> detaiferDetailEditDTOs = receiptDetailEditDTOs.FindAll(dt => dt.SKU_ID == d.SKU_ID);
                if (detaiferDetailEditDTOs == null || detaiferDetailEditDTOs.Count == 0)
                {
                    return;
                }
                // If a BOM has no component rows, its parent lines produce nothing, so they vanish
                // from the result.
                List<bom_detail> bomDeatils = bomDetailList.FindAll(b => b.BOM_ID == d.BOM_ID);

                detaiferDetailEditDTOs.ForEach(bd => {

                    bomDeatils.ForEach(bdl => {
                        var item = bd.QtCopy();  //深拷贝 
                        item.SKU_ID = bdl.COMPONENT_SKU_ID; 
                        item.SKU_NAME = bdl.COMPONENT_SKU_NAME; 
                        // Quantities are scaled by the component count per parent, e.g. a parent
                        // line expecting 3 with BOM_QTY 2 yields a component line expecting 6.
                        item.EXPECTED_QTY = bdl.BOM_QTY * item.EXPECTED_QTY;  //实际数量
                        //预计数量
                        item.ORIGINAL_QTY = bdl.BOM_QTY * item.ORIGINAL_QTY;
                        // BOM_SKU keeps the parent SKU on each component line, so the origin of
                        // the split stays traceable.
                        item.BOM_SKU = bd.SKU_ID;
                        newreceiptDetailEditDTOs.Add(item);
                    });

                });

            });
            return newreceiptDetailEditDTOs;
        }
        /// <summary>
        /// 取消OMS转单
        /// </summary>
        public List<SyncResult> RemoveRetweet(string id)
        {
            var _unitybom = UnityTool.GetUnityContainer();
            _unitybom.Resolve<UnitOfWork<scmwmsContext>>();
            CrudRepositoryBase _repo = _unitybom.Resolve<CrudRepositoryBase>();
            List<SyncResult> syncResults = new List<SyncResult>();
            var receiptModel = _repo.GetByID<receipt>(id);
            // The check passes only when the receipt came from "FromOms" and is still New; any
            // other source or status fails it.
            if (receiptModel.RECEIPT_FROM_SC != "FromOms"
                       ||receiptModel.RECEIPT_STATUS_SC != ReceiptStatus.New
                       || (receiptModel.RECEIPT_FROM_SC != "FromOms"
                       && receiptModel.RECEIPT_STATUS_SC != ReceiptStatus.New))
            {
                // The result list always holds exactly one entry, whose message starts with the
                // id.
                syncResults.Add(new SyncResult { IS_OK = "N", ERROR_MSG = id + C.R("InboundOrderService_Check6") });
            }
            else
            {
                syncResults.Add(new SyncResult { IS_OK = "Y" });
            }
            return syncResults;
        }
        /// <summary>
        ///更新波次编号
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        public void UpdateWaveWorkbench(string ids,string workbench)
        {
            try
            {
                // An empty or null id string is rejected before any repository is resolved.
                if (string.IsNullOrEmpty(ids))
                {
                    throw new BusinessException(C.R("订单参数不能为空空"));
                }
                var _unitybom = UnityTool.GetUnityContainer();
                var _worker = _unitybom.Resolve<UnitOfWork<scmwmsContext>>();


                CrudRepository<receipt> _receiptRepo = _unitybom.Resolve<CrudRepository<receipt>>();
                //1.找到订单信息
                List<receipt> list = _receiptRepo.GetByIDs(s => s.RECEIPT_ID, ids.Split(",").ToList());
                if (!StringHelper.IsEmpty(list))
                {
                    foreach (receipt receipt in list)
                    {

                        // Every found receipt gets the same workbench value, and the single Commit
                        // below saves them together.
                        receipt.WORKBENCH = workbench;

                        _receiptRepo.Update(receipt);
                    }
                    _worker.Commit();
                }

                else
                {
                    // This is reached when the lookup yields no receipts; the message carries the
                    // whole id string.
                    throw new BusinessException(C.R("ORDER_NOT_EXIST")+",ID:"+ids);
                }
            }
            catch (Exception ex)
            {
                // Every exception, including the BusinessExceptions thrown above, is rethrown as a
                // new BusinessException carrying only the message, so the original type and stack
                // trace are lost.
                throw new BusinessException(ex.Message);
            }
        }
        public void PalletizedInfoEdit(ReceiptDetailLpnEditDTO receiptLpnDto)
        {
            

            var _unitybom=UnityTool.GetUnityContainer();
            CrudRepository<receipt_detail_lpn> _rLpnRepo = _unitybom.Resolve<CrudRepository<receipt_detail_lpn>>();
            var _worker = _unitybom.Resolve<UnitOfWork<scmwmsContext>>();

            // Only the first LPN row for the receipt and line is edited; if none exists the method
            // returns without saving or reporting anything.
            var receiptLpn = _rLpnRepo.GetByQuery(q => q.RECEIPT_ID == receiptLpnDto.RECEIPT_ID && q.LINE_ID == receiptLpnDto.LINE_ID).FirstOrDefault();
            if (receiptLpn != null)
            {
                // The value returned by MapData, built from the DTO and the loaded row, is what
                // gets updated and committed.
                receiptLpn = CommonMethod.MapData(receiptLpnDto, receiptLpn);
                _rLpnRepo.Update(receiptLpn);
                _worker.Commit();
            }
        }

        /// <summary>
        /// 入库单自动组托
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        public List<SyncResult> AutoPalletized(string ids, WHConfigQueryDTO wh = null)
        {
            List<SyncResult> syncResults = new List<SyncResult>();
            string resultStr = string.Empty;
            // wh is passed by ref, so the value later given to CheckSkuEnableStatu and
            // UpdateReceiptStatusAsync is whatever this call leaves in it.
            var _unitybom = UnityTool.GetUnityContainer(ref wh);
            var _skuRepo = _unitybom.Resolve<CrudRepository<sku>>();
            var _packRepo = _unitybom.Resolve<CrudRepository<pack>>();
            var _packDetailRepo = _unitybom.Resolve<CrudRepository<pack_detail>>();
            CrudRepository<receipt> _receiptRepo = _unitybom.Resolve<CrudRepository<receipt>>();
            var _receiptDetailRepo = _unitybom.Resolve<CrudRepository<receipt_detail>>();
            var _receiptLpnRepo = _unitybom.Resolve<CrudRepository<receipt_detail_lpn>>();
            CrudRepository<receipt_process> _receiptProcessRepo = _unitybom.Resolve<CrudRepository<receipt_process>>();
            CrudRepository<receipt_process_list> _receiptProcessListRepo = _unitybom.Resolve<CrudRepository<receipt_process_list>>();
            var _palletizedRuleRepo = _unitybom.Resolve<CrudRepository<palletized_rule>>();
            var _unitWork = _unitybom.Resolve<UnitOfWork<scmwmsContext>>();
            InboundCommonMethod _inboundCommonMethod = _unitybom.Resolve<InboundCommonMethod>();
            InboundFunction _inboundFunction = _unitybom.Resolve<InboundFunction>();
            // Empty entries are dropped, so "A,,B" processes two receipts.
            var rowIdList = ids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            foreach (var rowId in rowIdList.Select(s => s).ToList())
            {
                resultStr = string.Empty;

                //锁定同一订单, 增加锁的超时时间
                var l = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Palletized", rowId);
                try
                {
                    l.SetWhId(CommonMethod.GetWhGid(_unitybom));
                    l.SetExpireTime(3600 * 1000);  //默认超时时间为3600000毫秒=3600秒=一个小时
                    l.Lock();
                    int failCount = 0;
                    receipt receiptmodel = new receipt();
                    receiptmodel = _receiptRepo.GetByID(rowId);
                    //单据不存在
                    if (receiptmodel == null)
                    {
                        resultStr += C.R("VAS_000007");
                        // This result carries no DATA_ID, because no receipt was found for the id.
                        syncResults.Add(new SyncResult { IS_OK = "N", ERROR_MSG = C.R("VAS_000007") });
                        continue;
                    }
                    // failIds starts as "RECEIPT_ID," and serves as a marker: if it is still
                    // unchanged after palletizing, no step failed and the operation log is
                    // written.
                    var failIds = $"{receiptmodel.RECEIPT_ID},";
                    receipt_process receiptProcessModel = new receipt_process();
                    receiptProcessModel = _receiptProcessRepo.GetByID(receiptmodel.RECEIPT_ID);
                    receipt_process_list receiptProcessListModel = new receipt_process_list();
                    receiptProcessListModel = _receiptProcessListRepo.GetByQuery(d => d.RECEIPT_ID == receiptmodel.RECEIPT_ID
                                                                    && d.EXECUTE_RPSTEP_SC == ReceiptStatus.Palletized).FirstOrDefault();
                    //判断是否组托流程
                    if (!receiptProcessModel.IS_RECEIPT_PALLETIZED.Equals("Y"))
                    {
                        failIds += C.R("InboundInfoService_000153") + ";";
                        resultStr += failIds;
                        syncResults.Add(new SyncResult { DATA_ID = receiptmodel.RECEIPT_ID, IS_OK = "N", ERROR_MSG = resultStr });
                        continue;
                    }
                    try
                    {
                        //检查单据状态是否已经取消，并返回单据信息
                        _inboundFunction.CheckReceiptStatus(_unitybom, receiptmodel.RECEIPT_ID, ReceiptStep.Palletized);
                    }
                    catch (Exception ex)
                    {
                        resultStr += ex.Message;
                        syncResults.Add(new SyncResult { DATA_ID = receiptmodel.RECEIPT_ID, IS_OK = "N", ERROR_MSG = ex.Message });
                        continue;
                    }
                    //判断该单据到货流程是否完成
                    if (receiptmodel.RECEIPT_STATUS_SC.Equals(ReceiptStatus.New) && receiptProcessModel.IS_RECEIPT_ARRIVAL.Equals("Y"))
                    {
                        failIds += C.R("InboundInfoService_000156") + ";";
                        resultStr += failIds;
                        syncResults.Add(new SyncResult { DATA_ID = receiptmodel.RECEIPT_ID, IS_OK = "N", ERROR_MSG = resultStr });
                        continue;
                    }

                    List<receipt_detail> receiptDetailModelList = new List<receipt_detail>();
                    // Only lines that are New, Arrival, PartReceived or PartPalletized are
                    // palletized; finished lines are skipped.
                    receiptDetailModelList = _receiptDetailRepo.GetByQuery(d => d.RECEIPT_ID == receiptmodel.RECEIPT_ID
                                                                    && (d.RECEIPT_STATUS_SC == ReceiptStatus.PartPalletized
                                                                    || d.RECEIPT_STATUS_SC == ReceiptStatus.Arrival
                                                                    || d.RECEIPT_STATUS_SC == ReceiptStatus.New
                                                                    || d.RECEIPT_STATUS_SC == ReceiptStatus.PartReceived));
                    if (receiptDetailModelList == null || receiptDetailModelList.Count <= 0)
                    {
                        failIds += C.R("InboundInfoService_000154") + ";";
                        resultStr += failIds;
                        syncResults.Add(new SyncResult { DATA_ID = receiptmodel.RECEIPT_ID, IS_OK = "N", ERROR_MSG = resultStr });
                        continue;
                    }

                    //检查SKU状态是否已停用
                    _inboundFunction.CheckSkuEnableStatu(receiptDetailModelList.Select(p => p.SKU_ID).ToList(), receiptDetailModelList.FirstOrDefault().OWNER_ID, wh);

                    //执行单据组托

                    try
                    {
                        var multiTaskt = new MultiTask();
                        // The detail lines are split into groups and PalletizedLines runs over
                        // them through MultiTask, with 10 passed to Go; BuildBigException then
                        // handles the results from those runs.
                        var qyt = MultiTask.SplitInputObjects(receiptDetailModelList.Cast<object>().ToList());
                        var sss = multiTaskt.Go(PalletizedLines, qyt, 10);
                        multiTaskt.BuildBigException(sss);
                    }
                    catch (Exception ex)
                    {
                        // On failure failIds is replaced by the message, which breaks the marker
                        // check below; failCount rises at most once per receipt, so 5 lines with a
                        // failure give ExecCount 5, SucCount 4, FailCount 1.
                        failIds = ex.Message;
                        resultStr += failIds;
                        failCount++;
                    }

                    if (failIds.Equals($"{receiptmodel.RECEIPT_ID},"))
                    {
                        // The operation log is written only when palletizing raised no error.
                        _inboundCommonMethod.ReceiptOperationNew(receiptmodel.RECEIPT_ID, string.Empty, "InboundInfoService_000155"
                                        , string.Empty, "InboundInfoService_000157", _unitybom, _unitWork, null);
                    }
                    // The status update runs whether or not palletizing failed; any text it
                    // returns is treated as an error for this receipt.
                    resultStr += _inboundCommonMethod.UpdateReceiptStatusAsync(rowId, ReceiptStep.Palletized, wh, false);
                    // Each receipt is committed separately, so earlier receipts stay saved if a
                    // later one fails.
                    _unitWork.Commit();
                    // Any accumulated text, from palletizing or the status update, marks the
                    // receipt as failed with the counts attached.
                    if (!string.IsNullOrEmpty(resultStr))
                    {
                        syncResults.Add(new SyncResult { DATA_ID = receiptmodel.RECEIPT_ID, IS_OK = "N", ERROR_MSG = resultStr, ExecCount = receiptDetailModelList.Count, SucCount = receiptDetailModelList.Count - failCount, FailCount = failCount });
                        continue;
                    }
                    else
                    {
                        syncResults.Add(new SyncResult { DATA_ID = receiptmodel.RECEIPT_ID, IS_OK = "Y", ERROR_MSG = resultStr });
                        continue;
                    }
                }
                finally
                {
                    l?.Dispose();
                }
            }
            return syncResults;
        }
    }
}
