using System;
using System.Collections.Generic;
using System.Linq;
using FunctionStatusProxyService;
using BratetiaCommon;
using BratetiaCommon.Utilities;
using NetCore.Configurations;
using Quantum.FrameWork.DynamicWebAPi;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using Quantum.Framework.Core;
using Quantum.Framework.Infrastructure;
using SCM.Common.Utils;
using SCM.Contract.WMS7.Models;
using SCM.Contract.WMSAPI.SubDTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Component;
using SCM.WMS7.DTO.Customization.Solnoren;
using SCM.WMS7.DTO.Dictionary;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.BaseClass;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Components.PolicyComponent;
using SCM.WMS7.Service.Common.Components.PolicyComponent.SubComponent;
using SCM.WMS7.Service.Common.DeviceInteractiveTask;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Extensions;
using SCM.WMS7.Service.Common.ManualConfirm;
using SCM.WMS7.Service.Common.PDTCommon;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.Warehouse;
using SCM.WMS7.Service.Common.Tools;
using SCM.WMS7.Service.Customization.DTO_Conver;
using SCM.WMS7.Service.Tools;
using System.Linq.Expressions;
using System.Data;
using System.Threading;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen
{
    public partial class SolnoRenExpandService: BaseService, IAppService
    {
#if CANNOT_COMPILE // nothing in the tree calls it; the putaway location suggestion GetSuggestLoc(owner, sku, lpn, details, options) it calls is not in the tree
        public void SolnoRenWcsPutWayNew(string lpnid)
        {
            LogEx.LogInfo("SolnoRenWcsPutWayNew开始执行WCS上架");
            CommonMethod.GetWh(unity);

            using var proxy = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("SolnoRenWcsPutWayNew", lpnid);
            proxy.SetWhId(CommonMethod.GetWhGid(unity));
            // The lock is keyed on the method name plus the LPN and scoped to the current
            // warehouse. Two calls for the same pallet run one at a time, so the open-task check
            // at 66 and the task creation cannot interleave. The using declaration releases it
            // when the method exits, including when it throws.
            proxy.Lock();

            #region 检查是否存在LPN状态的上架WCS任务
            // Throws if this LPN already has a device task with EXECUTE_STATUS 10 and DITD_UDF2
            // "上架". Because this runs under the lock, a repeated scan cannot queue a second
            // putaway task for the same pallet.
            CheckIsGenTask(lpnid);
            #endregion

            LogEx.LogInfo("SolnoRenWcsPutWayNew锁定LPN");
            CommonMethod.GetWh(unity);


            #region 获取对应单据数据
            int[] ReceiptStatus = new int[] { (int)ReceiptStatusSCEnum.DONE, (int)ReceiptStatusSCEnum.PROCESSED };
            int[] PtStatus = new int[] { (int)ReceiptPutawayStatusEnum.OPEN, (int)ReceiptPutawayStatusEnum.DOING };
            List<sys_code_detail> types = repo.GetByQuery<sys_code_detail>(x => x.SYS_CODE_TYPE == "ReceiptType" && x.IS_ACTIVE.Equals("Y"));

            // Only history rows not yet flagged with RDH_UDF9 = "Y" are loaded. Rows already
            // handed to WCS are left out.
            List<receipt_detail_history> receipthistorydatas = repo.GetByQuery<receipt_detail_history>(x => x.LPN_ID == lpnid && x.RDH_UDF9 != "Y", true);
            List<string> ReceiptIds = receipthistorydatas.Select(x => x.RECEIPT_ID).Distinct().ToList();
            // Receipts count only when in DONE or PROCESSED status. Putaway lines must be OPEN or
            // DOING and still located at STAGE, so lines already moved off staging are ignored.
            List<receipt> receipts = repo.GetByQuery<receipt>(x => ReceiptIds.Contains(x.RECEIPT_ID) && ReceiptStatus.Contains(x.RECEIPT_STATUS_SC));
            List<string> PtReceiptIds = receipts.Select(x => x.RECEIPT_ID).Distinct().ToList();
            List<putaway_detail> putawaydetails = repo.GetByQuery<putaway_detail>(x => PtReceiptIds.Contains(x.RECEIPT_ID) && PtStatus.Contains(x.PT_STATUS_SC) && x.LOC == "STAGE");
            #endregion

            #region 获取相关单据的上架明细
            List<putaway_detail> processdata = new List<putaway_detail>();
            // Putaway lines are matched back to this LPN's history rows through FROM_GUID. Lines
            // of the same receipt that belong to other pallets are left out.
            foreach (string ReceiptId in PtReceiptIds)
            {
                List<string> Guids = receipthistorydatas.Where(x => x.RECEIPT_ID == ReceiptId).Select(x => x.GUID).ToList();
                processdata.AddRange(putawaydetails.Where(x => Guids.Contains(x.FROM_GUID)));
            }
            #endregion
            LogEx.LogInfo($"SolnoRenWcsPutWayNew查询上架明细：{processdata.Any()}");
            CommonMethod.GetWh(unity);

            // With no pending putaway line for the pallet, the method falls through to a
            // relocation task for its current inventory (SendLocTask) and creates no putaway task.
            if (processdata.Any())
            {

                // The suggestion below is based on the first line's SKU. A pallet with more than
                // one SKU is rejected first, so that one suggestion holds for every line.
                CheckSkuCount(processdata, lpnid);

                // Only one location is requested. receipts.FirstOrDefault() is not null here,
                // because every line in processdata came from a receipt in PtReceiptIds.
                List<string> SuggestLocs = GetSuggestLoc(receipts.FirstOrDefault().OWNER_ID, processdata.FirstOrDefault().SKU_ID, lpnid,
                    processdata, new SuggestLocOptions { SuggestLocQty = 1 });
                CheckSuggestLocs(SuggestLocs, lpnid, processdata.FirstOrDefault().SKU_ID);
                LogEx.LogInfo($"SolnoRenWcsPutWayNew上架建议货位：{SuggestLocs.First()}");
                CommonMethod.GetWh(unity);


                IEnumerable<IGrouping<string, putaway_detail>> groupProcessData = processdata.GroupBy(x => x.RECEIPT_ID);

                UnitOfWorkWrap<scmwmsContext> unitofWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
                // Commit is held back until AppServiceCommon.Commit at 153. The task rows, the
                // history flag updates and the WCS send then go through in one commit and not
                // piecemeal.
                unitofWorkWrap.ProhibitCommit();
                PutawayProcessor processor = unity.Resolve<PutawayProcessor>();
                CacheReceiptRelatedData cache = unity.Resolve<CacheReceiptRelatedData>();
                List<putaway_task_detail> tasks = new List<putaway_task_detail>();
                foreach (var group in groupProcessData)
                {
                    Dictionary<List<putaway_detail>, string> groupToLoc = new Dictionary<List<putaway_detail>, string>();
                    string receiptId = group.Key;
                    receipt temp = receipts.FirstOrDefault(x => x.RECEIPT_ID == receiptId);
                    // The cache and processor are re-pointed to each receipt before CreateTasks
                    // runs, so the tasks are built against that receipt's data.
                    cache.Register(receiptId);
                    cache.SetData(temp);
                    processor.SetProcessData(receiptId, false);

                    // Every receipt group on the pallet goes to the same single suggested
                    // location, since the lines all share one physical pallet.
                    groupToLoc.Add(group.ToList(), SuggestLocs.FirstOrDefault());

                    tasks.AddRange(processor.CreateTasks(groupToLoc, receiptId));

                    //更新收货明细历史表自定义9为是 SolnoRen特殊功能
                    UpdateHistoryUdf9(group.ToList(), unitofWorkWrap);
                }

                List<string> ids = groupProcessData.Select(x => x.Key).ToList();
                List<receipt> Receipts = receipts.Where(x => ids.Contains(x.RECEIPT_ID)).ToList();

                #region 发送WCS上架任务
                LogEx.LogInfo($"SolnoRenWcsPutWayNew-SendSolnoRenPutawayTask预备发送WCS信息");
                CommonMethod.GetWh(unity);
                // All receipts on the pallet are sent together in one WCS putaway request.
                SendSolnoRenPutawayTask_New(Receipts, tasks, types);
                #endregion
            }
            else
            {

                #region 发送WCS搬运任务
                LogEx.LogInfo($"SolnoRenWcsPutWayNew-SendLocTask预备发送WCS信息");
                CommonMethod.GetWh(unity);
                SendLocTask(lpnid);
                #endregion
            }

            #region 提交
            LogEx.LogInfo($"SolnoRenWcsPutWayNew-数据提交");
            AppServiceCommon.Commit(this);
            // The event log is sent asynchronously only after the commit, so a failure there
            // cannot roll back the committed tasks.
            new TaskContextWithWh(unity).RunAsync(taskUnity =>
            {
                taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
            });
            #endregion


        }
#endif

        #region 检查是否已生成
        /// <summary>
        /// 检查是否已生成
        /// </summary>
        /// <param name="lpnid"></param>
        /// <exception cref="BusinessException"></exception>
        private void CheckIsGenTask(string lpnid)
        {
            // EXECUTE_STATUS 10 together with DITD_UDF2 "上架" counts as an open WCS putaway task.
            // Tasks in any other status do not block.
            if (repo.GetQueryableByQuery<device_interactive_task_detail>(x => x.LPN_ID == lpnid && x.EXECUTE_STATUS == 10 && x.DITD_UDF2 == "上架", true).Count() > 0)
            {
                throw new BusinessException(("已存在LPN【" + lpnid + "】,为开放状态的WCS上架任务").R());
            }
        }
        #endregion

        #region 检查1：明细存在多个货品 的上架数据
        /// <summary>
        /// 检查明细存在多个货品
        /// </summary>
        /// <param name="processdata"></param>
        /// <param name="lpnid"></param>
        /// <exception cref="BusinessException"></exception>
        private void CheckSkuCount(List<putaway_detail> processdata, string lpnid)
        {
            if (processdata.Select(x => x.SKU_ID).Distinct().Count() > 1)
            {
                throw new BusinessException(("LPN【" + lpnid + "】,存在多种货品").R());
            }
        }

        /// <summary>
        /// 检查建议货位
        /// </summary>
        /// <param name="SuggestLocs"></param>
        /// <param name="lpn"></param>
        /// <param name="skuid"></param>
        /// <exception cref="BusinessException"></exception>
        private void CheckSuggestLocs(List<string> SuggestLocs, string lpn, string skuid)
        {
            if (SuggestLocs == null || !SuggestLocs.Any())
            {
                throw new BusinessException(("托盘【" + lpn + "】货品【" + skuid + "】未获取到建议货位").R());
            }
        }
        #endregion

        #region 获取上架的单据号---生成上架job,并发送WCS -可批量上架
        /// <summary>
        /// 获取上架的单据号---生成上架job,并发送WCS -可批量上架
        /// </summary>
        /// <param name="Receipts"></param>
        /// <param name="tasks"></param>
        /// <param name="types"></param>
        private void SendSolnoRenPutawayTask(List<receipt> Receipts, List<putaway_task_detail> tasks, List<sys_code_detail> types)
        {
            foreach (receipt Receipt in Receipts)//循环按ASN登记上架任务
            {
                // The device type comes from the active ReceiptType code whose value matches the
                // receipt type. If there is no match, the task gets null.
                string OPERATION_DEVICE_TYPE = types.FirstOrDefault(dil => dil.SYS_CODE_VALUE == Receipt.RECEIPT_TYPE)?.SYS_CODE_DESCR_CH;
                foreach (putaway_task_detail dilt in tasks.Where(dilt => dilt.RECEIPT_ID == Receipt.RECEIPT_ID).ToList())
                {
                    dilt.OPERATION_DEVICE_TYPE = OPERATION_DEVICE_TYPE;
                }
            }

            // A combined receipt header is built to carry the request, with IDs joined by commas.
            // For example, receipts R1 and R2 give "R1,R2".
            receipt CurrentReceipt = new receipt
            {
                RECEIPT_ID = string.Join(",", Receipts.Select(x => x.RECEIPT_ID).ToList()),
                EXTERNAL_RECEIPT_ID = string.Join(",", Receipts.Select(x => x.EXTERNAL_RECEIPT_ID).ToList())
            };
            LogEx.LogInfo("SendSolnoRenPutawayTask开始生成wcs任务1"); 
            CommonMethod.GetWh(unity);
            DeviceInteractiveTaskBase deviceInteractiveTask = unity.Resolve<DeviceInteractiveTaskBase>(Module.WMS_TO_WCS_PUTAWAY.ToString());
            LogEx.LogInfo("SendSolnoRenPutawayTask开始生成wcs任务2");
            CommonMethod.GetWh(unity);
            deviceInteractiveTask.RegisterTaskInfo(Module.WMS_TO_WCS_PUTAWAY.ToString(), null);
            deviceInteractiveTask.SendTask(Module.WMS_TO_WCS_PUTAWAY.ToString(), CurrentReceipt, tasks);
            // The task object is reset after sending, so a later resolve does not carry this
            // request's state.
            deviceInteractiveTask.ResetToForNewTask();
            LogEx.LogInfo("SendSolnoRenPutawayTaskwcs任务结束");
            CommonMethod.GetWh(unity);
        }
        #endregion

        /// <summary>
        /// 更新收货明细历史表自定义9为是 
        /// </summary>
        /// <param name="processdata"></param>
        private void UpdateHistoryUdf9(List<putaway_detail> processdata, UnitOfWorkWrap<scmwmsContext> unitofWorkWrap)
        {
            LogEx.LogInfo("SolnoRenWcsPutWayNew-UpdateHistoryUdf9更新收货明细自定义9标识");
            CommonMethod.GetWh(unity);
            QueryModel queryModel = new QueryModel();
            queryModel.Items.Add
            (
                new ConditionItem()
                {
                    Field = nameof(receipt_detail_history.GUID),
                    Method = QueryMethod.In,
                    Value = processdata.Select(x => x.FROM_GUID)
                });
            // Matched by GUID against the FROM_GUID values of this group's putaway lines. The
            // update runs inside the caller's unit of work, so it is written only at the final
            // commit.
            string flag = "Y";
            unitofWorkWrap.BatchUpdate<receipt_detail_history>
                (
                queryModel,
                receiptHis => new receipt_detail_history
                {
                    RDH_UDF9 = flag

                });
        }
        #region 原储位移位
        /// <summary>
        /// 原储位移位
        /// </summary>
        /// <param name="lpnid"></param>
        private void SendLocTask(string lpnid)
        {
            List<vinventory> queryResult = repo.GetByQuery<vinventory>(x => x.LPN_ID == lpnid);
            // A relocation needs existing inventory for the LPN. If none is found, the request
            // fails and nothing is sent.
            if (queryResult == null || queryResult.Count == 0)
            {
                throw new BusinessException(("未获取到LPN【" + lpnid + "】的库存数据").R());
            }
            LogEx.LogInfo($"SendLocTask开始生成wcs任务1");
            CommonMethod.GetWh(unity);
            DeviceInteractiveTaskBase deviceInteractiveTask = unity.Resolve<DeviceInteractiveTaskBase>(Module.WMS_TO_WCS_LOCTRN.ToString());
            LogEx.LogInfo($"SendLocTask开始生成wcs任务2");
            CommonMethod.GetWh(unity);
            deviceInteractiveTask.RegisterTaskInfo(Module.WMS_TO_WCS_LOCTRN.ToString(), null);
            // The first inventory row serves as the header, and every row for the LPN is sent as
            // detail.
            deviceInteractiveTask.SendTask(Module.WMS_TO_WCS_LOCTRN.ToString(), queryResult.First(), queryResult);
            deviceInteractiveTask.ResetToForNewTask();
            LogEx.LogInfo($"SendLocTask任务结束");
            CommonMethod.GetWh(unity);
        }
        #endregion

        #region 检查铁路平台发货数据---生成出库job
        #endregion
    }
}
