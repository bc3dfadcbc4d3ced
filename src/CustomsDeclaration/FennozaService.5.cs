/*
 * Handles two incubator box moves back to storage, each ending in an AGV device task.
 * IncubatorAGVReturnLoc finds the newest Assets CallOut task delivering to a destination. It
 * closes the location groups that task drew from, marks their containers as returned, and sends a
 * BackLoc task reversing each detail. IncubatorShippedBackLoc receives one unit of the SKU
 * matching a container's type into an Incubator receipt, either reusing a New one or creating one.
 * It then receives the receipt's New details, sends a Putaway task from a slot to the container's
 * location, and marks the container Reserve, all inside a ReadCommitted transaction. Both methods
 * call SetProhibitCommit first and Commit last.
 */
using Autofac;
using AutoMapper;
using Dapper;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Utility;
using SCM.WMS7.Service.Common;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Quantum.Framework;
using SCM.Contract.Cloud;
using SCM.Contract.Cloud.DTO;
using SCM.Contract.Cloud.DTO.WELBENIX;
using SCM.Contract.WebWork;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Both;
using SCM.WMS7.Service.Common.CastleInterfaceAssist;
using SCM.WMS7.Service.Common.CastleInterfaceAssist.ThirdPartyApi;
using SCM.WMS7.Service.Common.Cloud;
using SCM.WMS7.Service.Common.Cloud.CargoHoleApi;
using SCM.WMS7.Service.Common.Cloud.DTO;
using SCM.WMS7.Service.Common.DeviceInteractiveTask;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.ServiceAssist;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Outbound;
using Panda.DynamicWebApi.Attributes;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.BatchTransfer;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Pda;
using System.Linq.Expressions;
using SCM.WMS7.DTO.BatchTransfer.Commodity;
using Module = SCM.WMS7.DTO.Enum.Module;
using ReceivingProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.ReceivingProcessor;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class FennozaService : BaseService
    {
        /// <summary>
        /// 培养箱Agv放回货位接口
        /// </summary>
        public void IncubatorAGVReturnLoc(string toLoc)
        {
            // Paired with the Commit at the end of the method; every exception below is thrown
            // before that Commit runs.
            SetProhibitCommit();

            var tasks = dataContext.device_interactive_task;
            var tastDetail = dataContext.device_interactive_task_detail;
            // The join gives one row per detail, so a task can match several times; ordering by
            // CREATED_DATE and taking the first keeps only the newest qualifying Assets CallOut
            // task.
            var res = (from task in tasks
                       join taskDetail in tastDetail on task.DEVICE_INTERACTIVE_TASK_ID equals taskDetail.DEVICE_INTERACTIVE_TASK_ID
                       select new { task, taskDetail })
                .Where(h => h.task.MODULE == Module.Assets.ToString()
                && h.task.TASK_TYPE == LpnDeviceInteractiveTask.Operate.CallOut.ToString()
                && h.taskDetail.TO_LOC == toLoc
                && !string.IsNullOrWhiteSpace(h.taskDetail.ORDER_ID)
                && !string.IsNullOrWhiteSpace(h.taskDetail.LOC)
                ).OrderByDescending(h => h.task.CREATED_DATE).Select(h => h.task).FirstOrDefault();
            if (res == null)
            {
                throw new BusinessException("没有获取到任务信息");
            }
            // Reloads only that task's details with the same filters, so details of the same task
            // bound for other destinations are left out. Two of three details going to toLoc give
            // two rows here and two BackLoc details later.
            List<device_interactive_task_detail> deviceTaskDetailList = repo.GetByQueryAsync<device_interactive_task_detail>(x =>
                    x.DEVICE_INTERACTIVE_TASK_ID == res.DEVICE_INTERACTIVE_TASK_ID
                    && x.TO_LOC == toLoc
                    && !string.IsNullOrWhiteSpace(x.ORDER_ID)
                    && !string.IsNullOrWhiteSpace(x.LOC)).Result;

            // An empty list passes this check but then fails at the location check below, because
            // no LOC_GROUP can match an empty list.
            if (deviceTaskDetailList == null)
            {
                throw new BusinessException("没有获取到任务明细");
            }
            // Detail LOC values are compared with LOC_GROUP, so one detail can select several
            // location rows, and all of them are affected.
            List<string> locGroupList = deviceTaskDetailList.Select(x => x.LOC).ToList();
            var locList = repo.GetByQueryAsync<location>(x => locGroupList.Contains(x.LOC_GROUP)).Result;
            if (!locList.Any())
            {
                throw new BusinessException("没有获取到货位信息");
            }
            //清空货位，更改货位状态
            List<string> assetsManagerContainerIdList = locList.Select(x => x.LOCATION_UDF1).ToList();
            // Each linked container is set to the ReturnedToLposition ordinal code and registered
            // with the unit of work.
            repo.GetByQueryAsync<container>(x => assetsManagerContainerIdList.Contains(x.CONTAINER_ID))
                 .Result.ForEach(x =>
                 {
                     x.CONTAINER_LOAD_STATUS_SC = ContainerLoadStatus.ReturnedToLposition.OrdinalCode();
                     AutoFillModelData(x);
                     unitOfWorkWrap.Update(x);
                 });
            // Every location in the matched groups is set to Closed.
            locList.ForEach(x =>
            {
                x.STATUS = LocationStatus.Closed.ToString();
                AutoFillModelData(x);
            });

            //发送AGV回库任务
            var assetsManagerTask = unity.Resolve<DeviceInteractiveTaskBase>(Module.Assets.ToString());
            // ResetToForNewTask comes before RegisterTaskInfo, SetDeviceInfo and SendTask; both
            // methods keep this order on the resolved task builder.
            assetsManagerTask.ResetToForNewTask();
            string taskCode = LpnDeviceInteractiveTask.Operate.BackLoc.ToString();
            assetsManagerTask.RegisterTaskInfo(taskCode, new DeviceInteractiveTaskOptions
            {
                Udf = new UDFSettingDTO { UDF1 = "保温箱" },
                IsMatchTaskId = true
            });
            // Looks up and validates the equipment record for code "20" before handing it to the
            // task.
            var entity = GetEquipmentManagement("20");
            CheckEquipmentManagement(entity);
            assetsManagerTask.SetDeviceInfo(string.Empty, entity);
            // Reverses each CallOut detail so the AGV goes from toLoc back to where it came from.
            // A detail with LOC=A01 and TO_LOC=S1 becomes LOC=S1 and TO_LOC=A01, keeping ORDER_ID.
            List<DeviceLpnTaskDetailDTO> deviceCallOutTaskDetailList = deviceTaskDetailList.Select(x => new DeviceLpnTaskDetailDTO { LOC = toLoc, TO_LOC = x.LOC, ORDER_ID = x.ORDER_ID }).ToList();
            assetsManagerTask.SendTask(taskCode, new DeviceLpnTaskDTO(), deviceCallOutTaskDetailList);
            // An empty DeviceInteractiveTaskId after SendTask counts as failure, and throwing here
            // skips the Commit.
            if (string.IsNullOrWhiteSpace(assetsManagerTask.DeviceInteractiveTaskId))
            {
                throw new BusinessException("发送设备任务失败");
            }
            Commit();
        }


        /// <summary>
        /// 保温箱发货回库
        /// </summary>
        /// <param name="slotCode">保温箱槽位编码</param>
        /// <param name="containerCode">保温箱容器编码</param>
        public void IncubatorShippedBackLoc(string slotCode, string containerCode)
        {
            this.SetProhibitCommit();

            // One box per call; the value feeds ORIGINAL_QTY and PUTAWAY_QTY, while EXPECTED_QTY
            // is set to 1 directly.
            var count = 1;
            // CONTAINER_TYPE must be non-blank because it is used as the SKU_ID in the next
            // lookup.
            container container = repo.GetAsync<container>(x => x.CONTAINER_ID == containerCode && !string.IsNullOrWhiteSpace(x.CONTAINER_TYPE)).Result;
            if (container == null)
            {
                throw new BusinessException($"没有查到资产容器[{containerCode}]");
            }
            //根据容器类型获取对应的物料
            List<sku> skus = repo.GetByQueryAsync<sku>(x => x.SKU_ID == container.CONTAINER_TYPE, true, true).Result;
            // More than one SKU throws here; zero SKUs reaches the null check below.
            if (skus.Count > 1)
            {
                throw new BusinessException($"查询到多条{containerCode}匹配的货品");
            }
            sku sku = skus.FirstOrDefault();
            if (sku == null)
            {
                throw new BusinessException($"没有查询到货品{container.CONTAINER_TYPE}的数据");
            }
            //获取目标货位
            location location = repo.GetAsync<location>(x => x.LOCATION_UDF1 == containerCode, true).Result;
            if (location == null)
            {
                throw new BusinessException($"没有查询到{containerCode}对应的货位");
            }

            // The transaction spans the receipt, the receiving, the device task and the container
            // update; the catch block rolls all of it back together.
            IDbContextTransaction transaction = dataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted);
            try
            {
                //采用Incubator收货，自动上架
                List<ReceiptDetailEditDTO> receiptDetailEditDTOList = new List<ReceiptDetailEditDTO>
                {
                    new ReceiptDetailEditDTO
                    {
                        SKU_ID = sku.SKU_ID,
                        OWNER_ID = sku.OWNER_ID,
                        ORIGINAL_QTY = count,
                        EXPECTED_QTY = 1,
                        LOC = location.LOC
                    },
                };

                InboundInfoService inboundInfoService = unity.Resolve<InboundInfoService>();

                IWmsWorkContext context = unity;

                string currentReceiptId = string.Empty;

                //根据货主和单据类型获取收货单
                var receiptSingle = repo.GetAsync<receipt>(x => x.OWNER_ID == sku.OWNER_ID && x.RECEIPT_TYPE_SC == ReceiptType.Incubator.ToString() && x.RECEIPT_STATUS_SC == ReceiptStatus.New).Result;
                // A New Incubator receipt for the same owner is reused; GetAsync returns a single
                // receipt even if several match.
                if (receiptSingle != null)
                {
                    //存在新建的单据，领用该收货单
                    currentReceiptId = receiptSingle.RECEIPT_ID;
                    // The single detail is bound to the reused receipt before being attached in
                    // "new" mode; Commit is called here as well as at the end of the try block.
                    receiptDetailEditDTOList.FirstOrDefault().RECEIPT_ID = receiptSingle.RECEIPT_ID;
                    unity.Resolve<IReceiptProcessService>().AttachReceiptDetails(receiptDetailEditDTOList, "new", false, true);
                    Commit();
                }
                else
                {
                    //不存在收货单，新增收货单
                    List<object> saveReceiptData = new List<object>
                    {
                        new ReceiptEditDTO
                        {
                            OWNER_ID = sku.OWNER_ID,
                            SKU_OWNER_ID = sku.OWNER_ID,
                            RECEIPT_TYPE_SC = ReceiptType.Incubator.ToString(),
                            ReceiptDetailList = receiptDetailEditDTOList
                        }
                    };

                    //保存收货单信息
                    List<object> resultList = inboundInfoService.SaveReceipt("new", saveReceiptData, context);
                    // A non-empty result list means SaveReceipt failed; the second element of its
                    // first entry is used as the exception message.
                    if (resultList.Count > 0)
                    {
                        var resultObj = resultList[0] as List<object>;
                        var resultCode1 = resultObj[0];
                        throw new BusinessException(resultObj[1].ToString());
                    }
                    //保存成功，取得新建的收货单
                    currentReceiptId = saveReceiptData.FirstOrDefault().ToConvertValue<ReceiptEditDTO>().RECEIPT_ID;
                    receiptSingle = repo.GetAsync<receipt>(x => x.RECEIPT_ID == currentReceiptId).Result;
                }

                //激活收货单
                List<receipt_detail> receiptDetails = repo.GetByQueryAsync<receipt_detail>(x => x.RECEIPT_ID == currentReceiptId && x.RECEIPT_STATUS_SC == ReceiptStatus.New).Result;
                if (receiptDetails.Any())
                {
                    // The details are converted into receiving history records, which
                    // ReceivingAsPossible then processes.
                    List<ReceiptDetailHistoryEditDTO> RDH = unity.Resolve<ReceivingProcessor>().GenerateRDH(receiptDetails);
                    unity.Resolve<ReceiptAppService>().ReceivingAsPossible(RDH);
                }

                //创建Incubator上架任务
                var inventoryManagerTask = unity.Resolve<DeviceInteractiveTaskBase>(Module.Inbound.ToString());
                inventoryManagerTask.ResetToForNewTask();
                // Equipment for code "20" is looked up by type here, without the validation step
                // the first method uses.
                inventoryManagerTask.SetDeviceInfo(string.Empty, GetEquipmentManagementByType("20"));
                // The container code is recorded in both the header UDF5 and the detail UDF1 of
                // the Putaway task.
                inventoryManagerTask.RegisterTaskInfo(LpnDeviceInteractiveTask.Operate.Putaway.ToString(),
                    new DeviceInteractiveTaskOptions
                    {
                        IsMatchTaskId = true,
                        Udf = new UDFSettingDTO { UDF5 = containerCode },
                        DetailUdf = new UDFSettingDTO { UDF1 = containerCode },
                    });

                List<putaway_task_detail> detailList = new List<putaway_task_detail>
                {
                    new putaway_task_detail
                    {
                        // One putaway detail moves the box from slotCode to the container's
                        // storage location under the current receipt.
                        LOC = slotCode,
                        TO_LOC = location.LOC,
                        RECEIPT_ID = currentReceiptId,
                        OWNER_ID = sku.OWNER_ID,
                        SKU_ID=sku.SKU_ID,
                        SKU_NAME=sku.SKU_NAME,
                        PUTAWAY_QTY=count
                    }
                };

                //AGV搬运到对应货位
                inventoryManagerTask.SendTask(LpnDeviceInteractiveTask.Operate.Putaway.ToString(), receiptSingle, detailList);
                // A missing task id aborts the method, so the container update and both commits
                // never run.
                if (string.IsNullOrWhiteSpace(inventoryManagerTask.DeviceInteractiveTaskId))
                {
                    throw new BusinessException("未创建保温箱AGV搬运任务");
                }

                // The container is marked Reserve only once the AGV task exists.
                container.CONTAINER_LOAD_STATUS_SC = ContainerLoadStatus.Reserve.OrdinalCode();
                AutoFillModelData(container);
                unitOfWorkWrap.Update(container);


                // The unit of work is committed before the database transaction, so both are
                // written inside the same transaction.
                Commit();

                transaction.Commit();
            }
            catch (Exception ex)
            {
                try
                {
                    // The unit of work is reset and the transaction rolled back. A rollback error
                    // is only logged, so the original message is still thrown.
                    unitOfWorkWrap.Reset();
                    transaction.Rollback();
                }
                catch (Exception te)
                {
                    LogEx.LogDebug(te.Message);
                }
                throw new BusinessException($"保温箱发货回库失败，Message：{ex.Message}");
            }
            finally
            {
                // Runs on both success and failure, after commit or rollback.
                transaction.Dispose();
            }
        }
    }
}
