/*
 * Handles two warehouse flows. The first is palletized receiving for one LPN line. It runs a
 * palletizing processor and then a receiving processor inside one database transaction, commits,
 * runs order matching outside the transaction, and reads back receipt status in a child container.
 * The second is voice-pick callbacks. Records are grouped by shipping order code and each group is
 * handled under a lock. Each group is dispatched by record type (Cancel, Complete, Pick with Mark
 * or Done), everything is committed together, and the containers named in Complete records are
 * then checked for Review status. Callback records are passed between the steps and changed along
 * the way (BoxCode, pick details), so later steps depend on what earlier ones wrote into them.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Util;
using Quantum.FrameWorkCore.Util.Net;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WebApi.Filter;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.WmsDBGlobalObject;
using SCM.WMS7.Service.Business.Common;
using SCM.WMS7.Service.Business.Inbound;
using SCM.WMS7.Service.Business.Outbound;
using SCM.WMS7.Service.Business.WaveTask;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.ClientQueueTask.ApiProcessor;
using SCM.WMS7.Service.Common.Processor.DetailProcessor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.LicenceFind;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Common.WarningCommon;
using Newtonsoft.Json;
using PalletizedProcessor = SCM.WMS7.Service.Common.Processor.DetailProcessor.PalletizedProcessor;

namespace SCM.WMS7.Service
{
    /// <summary> 收货服务  </summary>
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        #region 收获 明细行(对外) 码盘

        /// <summary>
        /// 码盘收货
        /// </summary>
        /// <param name="receiptLpnDto"></param>
        /// <returns></returns>
        public ReceivingResult PalletizedReceivingByLpn(ReceiptDetailLpnEditDTO receiptLpnDto, WHConfigQueryDTO wh)
        {

            // The result starts as success "Y" and carries the receipt id, so a null input still
            // returns a result with "Y" status and a null ReceiptID.
            ReceivingResult data = new ReceivingResult { ReceiptID = receiptLpnDto?.RECEIPT_ID, ResultStatus = "Y" };
            // wh is passed by ref, so the container lookup may update it; the child container
            // opened after the transaction uses the same wh.
            IWmsWorkContext unity = UnityTool.GetUnityContainer(ref wh);
            var inboundInoService = unity.Resolve<InboundInfoService>();  //收货主信息接口
            var crudRepository = unity.Resolve<CrudRepositoryBase>();
            if (receiptLpnDto != null)//码盘信息
            {
                PalletizedProcessor palletizedProcessor = unity.Resolve<PalletizedProcessor>();//码盘锚点
                Common.Processor.DetailProcessor.ReceivingProcessor resiveProcessor = unity.Resolve<Common.Processor.DetailProcessor.ReceivingProcessor>(); //收货锚点
                Common.Processor.OrderProcessor.ReceivingProcessor orderProcessor = unity.Resolve<Common.Processor.OrderProcessor.ReceivingProcessor>(); //同步订单锚点

                // The transaction covers palletizing and receiving only; order matching runs after
                // the commit and outside it.
                var trans = unity.Resolve<UnitOfWork<scmwmsContext>>().DataContext.Database.BeginTransaction();
                // Tells the catch block whether a rollback is still possible, because an exception
                // from order matching comes after the commit.
                var committed = false;
                try
                {

                    #region 码盘和主数据
                    // A null receipt line id becomes 0 here and in the receiving Init below.
                    palletizedProcessor.Init(receiptLpnDto.RECEIPT_ID, receiptLpnDto.RECEIPT_LINE_ID.GetValueOrDefault());
                    palletizedProcessor.IsDeduct = false; // 码盘不去处理订单
                    palletizedProcessor.IsAppendQtyByLpn = false;
                    palletizedProcessor.IsUpdateSourceDetail = true;
                    palletizedProcessor.IsAsyncUpdatePrce = false;
                    // SyncUpdateOrder is set here, while the order-matching step itself runs later
                    // through orderProcessor.
                    palletizedProcessor.SetOptions(new ReceiptOptions { SyncUpdateOrder = true,Operate = "码盘" });
                    //该方式传值是为了验证预收货时提交的数据，这个验证放到业务表关联主数据，无法关联主数据，放到内部待处理
                    palletizedProcessor.SetProcessData(new List<ReceiptDetailLpnEditDTO> { receiptLpnDto });

                    // After Exceute, Data holds the receipt_detail_lpn rows that later steps read.
                    palletizedProcessor.Exceute();
                    var rdlpnList = palletizedProcessor.Data;

                    // Turns the LPN rows into receipt history DTOs so the receiving processor can
                    // record them.
                    var recdhListDto = WmsAutoMapper.Mapper.Map<List<receipt_detail_lpn>, List<ReceiptDetailHistoryEditDTO>>(rdlpnList);
                    recdhListDto.ForEach(f =>
                    {
                        // Finds the LPN row for the same receipt and line; the first match
                        // supplies the quantity and LPN line id.
                        var rdl = rdlpnList.Where(s => s.RECEIPT_ID == f.RECEIPT_ID && s.RECEIPT_LINE_ID == f.RECEIPT_LINE_ID).FirstOrDefault();
                        if (rdl != null)
                        {
                            // Expected and received both take the palletized quantity, e.g.
                            // PALLETIZED_QTY 12 gives 12 and 12, and null gives 0.
                            f.EXPECTED_QTY = rdl.PALLETIZED_QTY.GetValueOrDefault();
                            f.RECEIVED_QTY = rdl.PALLETIZED_QTY ?? 0;
                            f.RDL_LINE_ID = rdl.LINE_ID;
                        }
                    });

                    #endregion

                    #region 收货（收获历史表）  码盘后调用一次手持收货，记录历史操作，仅仅是记录
                    resiveProcessor.Init(receiptLpnDto.RECEIPT_ID, receiptLpnDto.RECEIPT_LINE_ID.GetValueOrDefault());
                    resiveProcessor.SetOptions(new ReceiptOptions { Operate = "码盘收货" });
                    // Lot attributes come from the first LPN row; if palletizing returned no rows,
                    // First throws and the catch reports "N".
                    var lot = rdlpnList.First().Map<receipt_detail_lpn, LotAttributeEditDTO>();
                    resiveProcessor.SetLotAttributeInfo(new LotAttributeInfo { Lot = lot, OnlyPartLot = true });//码盘引起的收货仅部分批属性
                    resiveProcessor.SetProcessData(recdhListDto);
                    resiveProcessor.Exceute();
                    var rdhList = resiveProcessor.Data;
                    #endregion

                    // Only the first LPN row's line id is returned to the caller.
                    data.PalletizedLineId = rdlpnList.First().LINE_ID;

                    #region 提交事务
                    // The commit must come before order matching so that matching sees the
                    // palletized and received rows as saved.
                    trans.Commit();
                    committed = true;
                    #endregion

                    #region   //执行匹配作业
                    // Matching is given the receiving processor's Detail and the history rows it
                    // produced, so it must run after resiveProcessor.Exceute.
                    orderProcessor.Init(receiptLpnDto.RECEIPT_ID);
                    orderProcessor.SetProcessDetail(resiveProcessor.Detail);
                    orderProcessor.SetData(rdhList);
                    orderProcessor.DoNextAutoExecFlow();
                    #endregion

                }
                catch (Exception ex)
                {
                    // If matching fails after the commit, the saved receipt stays, but the result
                    // still reports "N" with the message.
                    if (!committed)
                        trans.Rollback();
                    data.ResultStatus = "N";
                    data.msg = ex.Message.ToString();
                }
                finally
                {
                    // The transaction is disposed on every path, after a commit or a rollback.
                    trans.Dispose();
                }

                #region  查询单据状态,单据明细状态

                // Status is read in a new child scope after the transaction ends, so the caller
                // gets the receipt's current state on both success and failure.
                using (var scope = UnityTool.GetCreateChildContainer(wh))
                {
                    var crud = scope.Resolve<CrudRepositoryBase>();

                    var rcpt = crud.GetByID<receipt>(receiptLpnDto.RECEIPT_ID);
                    data.Status = rcpt.RECEIPT_STATUS_SC.ToString();

                    var dict = CommonMethod.GetSysCodeDictonary("ReceiptStatus", unity);
                    // With the ReceiptStatus code dictionary present, the numeric status is used
                    // as the key to get its display text; otherwise the number itself is returned.
                    data.ChnStatus = dict != null ? dict[rcpt.RECEIPT_STATUS_SC.ToString()] : rcpt.RECEIPT_STATUS_SC.ToString();
                    data.TotalReceivedQty = rcpt.TOTAL_RECEIVED_QTY.GetDecValue();

                    var details = crud.GetByQuery<receipt_detail>(q => q.RECEIPT_ID == receiptLpnDto.RECEIPT_ID, true, false);
                    // DetailStatus is filled only when the receipt has detail rows, keyed by
                    // LINE_ID.
                    if (!details.IsEmpty())
                        data.DetailStatus = details.ToDictionary(k => k.LINE_ID, v => v.RECEIPT_STATUS_SC);
                }
                #endregion

                return data;
            }
            // The null-input path only sets a message; ResultStatus keeps its initial "Y".
            data.msg = "码盘收货信息为空".R();
            return data;
        }


        #endregion

        /// <summary>
        /// BelremexVoicePick语音拣货
        /// </summary>
        public object BelremexVoicePick(List<BelremexVoicePickCallBackDTO> data)
        {
            // Uses the instance unity container, unlike the receiving method, which builds one
            // from wh.
            var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var trans = unitOfWork.DataContext.Database.BeginTransaction();
            try
            {
                // Each distinct shipping order code is processed on its own under a lock named
                // ShippingOrderLockById for that code.
                foreach (var shippingId in data.Select(c => c.Code).Distinct())
                {
                    using (var lockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("ShippingOrderLockById", shippingId))
                    {
                        // The warehouse id is set on the lock manager before Lock is called.
                        lockManager.SetWhId(CommonMethod.GetWhGid(unity));
                        lockManager.Lock();
                        var dataByShipping = data.Where(c => c.Code == shippingId).ToList();
                        BelremexVoicePickProcess(dataByShipping);
                    }
                }
                // The unit of work's changes are saved first, then the surrounding transaction is
                // committed; all codes succeed or fail together.
                unitOfWork.Commit(true);
                trans.Commit();

                // These are the same objects that ProcessBelremexVoicePickComplete mutated, so
                // their BoxCode already carries the container ids appended there.
                var successData = data.Where(c => c.RecordType == "Complete");
                // Runs after the commit and only writes logs, so it cannot undo or fail the
                // callback.
                RecordContainerIsSuccess(successData);

                return new { code = "SUCCESS", msg = "成功" };
            }
            catch (Exception e)
            {
                trans.Rollback();
                // On failure every record's ID is returned, joined with commas, since the whole
                // batch was rolled back.
                return new { code = "FAIL", msg = e.Message, data = string.Join(",", data.Select(p => p.ID)) ?? "" };
            }
            finally
            {
                trans.Dispose();
            }
        }

        /// <summary>
        /// BelremexVoicePick处理
        /// </summary>
        private void BelremexVoicePickProcess(List<BelremexVoicePickCallBackDTO> data)
        {
            //1取消捡货
            var cancelData = data.Where(c => c.RecordType == "Cancel");
            // Cancel records are handled first, then Complete, then Pick; this order is fixed by
            // the sequence of calls here.
            if (cancelData.Any())
                ProcessBelremexVoicePickCancel(cancelData);

            //2继续完成拣货
            var finishData = data.Where(c => c.RecordType == "Complete");
            if (finishData.Any())
                ProcessBelremexVoicePickComplete(finishData);

            //3筛选拣货数据，设置拣货明细
            data = data.Where(c => c.RecordType == "Pick").ToList();
            // Pick details set here are what CheckPickData later requires to be non-empty.
            SetDataShippingPickDetail(data);

            //4捡货到框号
            var pickMarkData = data.Where(c => c.RecordType == "Pick" && c.Status == "Mark").ToList();
            if (pickMarkData.Any())
                ProcessBelremexVoicePickMark(pickMarkData);

            //5拆分，完成拣货
            var containers = FindContainerIfNotExsitCreate(data);
            var pickDoneData = data.Where(c => c.RecordType == "Pick" && c.Status == "Done");
            if (pickDoneData.Any())
            {
                var containerLpns = HandleBelremexVoicePickDone(pickDoneData, containers);
                // Wave and container updates use the LPNs each container received in the Done
                // step.
                UpdateWaveAndContainer(containerLpns);
            }
        }

        /// <summary>
        /// 记录完成拣货的容器
        /// </summary>
        /// <param name="data"></param>
        private void RecordContainerIsSuccess(IEnumerable<BelremexVoicePickCallBackDTO> data)
        {
            try
            {
                // An empty input returns at once, with no query and no log.
                if (!data.Any())
                    return;
                // BoxCode is a comma list built in ProcessBelremexVoicePickComplete;
                // RemoveEmptyEntries drops the trailing comma, e.g. "C1,C2," gives C1 and C2.
                var containerIds = data.SelectMany(c => c.BoxCode.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)).Distinct();
                var containers = unity.Resolve<CrudRepository<shipping_container>>().GetQueryableByQuery(c => containerIds.Contains(c.SHIPPING_CONTAINER_ID)).ToList();
                var notSuccessiedContainers = false;
                foreach (var item in containers)
                {
                    // Any container not in Review status marks the batch as not successful; each
                    // such container is logged separately.
                    if (item.STATUS != ShippingContainerStatus.Review)
                    {
                        notSuccessiedContainers = true;
                        LogEx.LogInfo($"示例客户语音拣货,更新容器失败 容器id:{item}");
                    }
                }

                if (notSuccessiedContainers)
                {
                    LogEx.LogInfo($"示例客户语音拣货,更新容器失败 数据:{JsonConvert.SerializeObject(data)}");
                }
                else
                {
                    LogEx.LogInfo($"示例客户语音拣货,更新容器状态成功");
                }
            }
            catch (Exception e)
            {
                LogEx.LogInfo($"示例客户语音拣货,检查容器失败");
            }
        }

        /// <summary>
        /// 执行拣货逻辑（支持部分拣货和完成拣货）
        /// </summary>
        private Dictionary<string, List<string>> HandleBelremexVoicePickDone(IEnumerable<BelremexVoicePickCallBackDTO> data, List<shipping_container> containers)
        {
            //检查分配数据正常
            CheckPickData(data);

            var containerLpns = new Dictionary<string, List<string>>();
            // SetDataContainer runs before the grouping by BoxCode below.
            SetDataContainer(data, containers);

            //按框号进行拣货
            foreach (var container in data.GroupBy(p => p.BoxCode).ToDictionary(p => p.Key, p => p.ToList()))
            {
                string containerId = container.Key;
                List<BelremexVoicePickCallBackDTO> pickDetails = container.Value;

                LogEx.LogBusiness("容器:" + containerId + ",开始操作!");

                try
                {
                    //按分配明细行拣货
                    var lpns = BelremexPickDone(pickDetails, containerId);
                    // Only non-empty LPN lists are recorded; LPNs for the same container id are
                    // appended to the existing list.
                    if (lpns != null && lpns.Count > 0)
                    {
                        if (!containerLpns.ContainsKey(containerId))
                            containerLpns.Add(containerId, lpns);
                        else
                            containerLpns[containerId].AddRange(lpns);
                    }
                }
                catch (Exception e)
                {
                    // The failing container and its records are logged, and the exception is
                    // rethrown so the outer transaction rolls back.
                    LogEx.LogBusiness("容器:" + containerId + ",异常信息:" + e.Message + ",异常信息的参数:" + JsonConvert.SerializeObject(pickDetails) + "!");
                    throw e;
                }

                LogEx.LogBusiness("容器:" + containerId + ",结束操作");
            }

            return containerLpns;
        }

        /// <summary>
        /// 检查拣货待分配数据
        /// </summary>
        /// <param name="data"></param>
        private void CheckPickData(IEnumerable<BelremexVoicePickCallBackDTO> data)
        {
            //波次中订单行有可能已经关闭，需要判断拣货明细
            if (data.Any(c => c.ShippingPickDetails == null || c.ShippingPickDetails.Count == 0))
            {
                // Every record with no pick details is added to one message, so a single exception
                // names all of them.
                var msg = "以下分配明细非开放状态或信息未查询到，不能确认拣货：".R();
                foreach (var item in data)
                {
                    if (item.ShippingPickDetails == null || item.ShippingPickDetails.Count == 0)
                        msg += $" ORDER_LINE_ID={item.Line} and SKU_ID={item.ProCode} and Loc={item.LocCode}";
                }
                throw new Exception(msg);
            }

            //判断数量不为0
            if (data.Any(c => c.QtyReal == 0))
                throw new Exception("拣货数量不能为0".R());
        }

        /// <summary>
        /// 处理BelremexVoicePick最终拣货
        /// </summary>
        /// <param name="data">钩子传回的已拣货数据</param>
        private void ProcessBelremexVoicePickComplete(IEnumerable<BelremexVoicePickCallBackDTO> data)
        {
            var wave_repository = unity.Resolve<CrudRepository<wave_detail>>();
            var scd_repository = unity.Resolve<CrudRepository<shipping_container_detail>>();

            foreach (var item in data)
            {
                //拣货完成时Container后继续添加新的容器 -- start
                var shipingOrderIds = wave_repository.GetQueryableByQuery(c => c.WAVE_ID == item.GroupCode).Select(c => c.SHIPPING_ORDER_ID);
                // Each container used by those orders is listed once, even if several of the
                // orders share it.
                var containerIds = scd_repository.GetQueryableByQuery(c => shipingOrderIds.Contains(c.SHIPPING_ORDER_ID)).Select(c => c.SHIPPING_CONTAINER_ID).Distinct().ToList();

                foreach (var containerId in containerIds)
                {
                    // The id is appended before the status check, so skipped containers are still
                    // in BoxCode and are checked later; e.g. an empty BoxCode plus C1 becomes
                    // "C1,".
                    item.BoxCode = item.BoxCode + containerId + ",";
                    // A new container service is created for each container, and SetData below
                    // loads that container into it before the review call.
                    var shippingContainerSrv = new Outbound.ShippingContainerService(unity);
                    var finalStatus = new List<int> { ShippingContainerStatus.Pick, ShippingContainerStatus.Review, ShippingContainerStatus.Load, ShippingContainerStatus.Shipped, 150 };
                    var container = shippingContainerSrv.GetContainer(containerId);
                    // A missing container throws, which rolls back the whole callback batch.
                    if (container == null)
                    {
                        throw new Exception($"Complete异常,此容器不存在,容器id:{containerId}".R());
                    }

                    // Containers whose status is already in finalStatus are left unchanged.
                    if (finalStatus.Contains(container.STATUS.Value))
                    {
                        LogEx.LogBusiness($"容器号:{containerId},容器状态已经为（拣货、复核、装车、发货、关闭）中的任意一种状态");
                        // Only this container is skipped; later containers and later records
                        // are still processed.
                        continue;
                    }
                    //更新容器复核拣货状态
                    shippingContainerSrv.SetData(containerId);
                    // AllPcReview runs only after SetData has loaded this container.
                    shippingContainerSrv.AllPcReview("N", "N", "Y");
                }
                //拣货完成时Container后继续添加新的容器 -- end
            }

        }
    }
}
