using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System.Linq.Expressions;
using Quantum.Framework;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Extension;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.RoleManage.DTO;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Outbound;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService
    {

        private void BelremexVoicePickProcess(List<BelremexVoicePickCallBackDTO> data)
        {
            // 语音拣货Cancel
            var dataCancel = data.Where(c => c.RecordType == "Cancel");
            if (dataCancel.Any())
                ProcessBelremexVoicePickCancel(dataCancel);

            // 语音拣货Complete
            var dataComplete = data.Where(c => c.RecordType == "Complete");
            if (dataComplete.Any())
                ProcessBelremexVoicePickComplete(dataComplete);

            // 语音拣货Pick
            data = data.Where(c => c.RecordType == "Pick").ToList();
            SetDataShippingPickDetail(data);

            // 语音拣货Pick流标记,不执行操作
            var dataMARK = data.Where(c => c.RecordType == "Pick" && c.Status == "Mark").ToList();
            if (dataMARK.Any())
                ProcessBelremexVoicePickMark(dataMARK);

            // 语音拣货Pick入库
            var containers = FindContainerIfNotExsitCreate(data);
            var dataDone = data.Where(c => c.RecordType == "Pick" && c.Status == "Done");
            if (dataDone.Any())
            {
                var container2PackIDList = this.HandleBelremexVoicePickDone(dataDone, containers);
                UpdateWaveAndContainer(container2PackIDList);
            }
        }

        private Dictionary<string, List<string>> HandleBelremexVoicePickDone(IEnumerable<BelremexVoicePickCallBackDTO> data,
                                                                            List<shipping_container> containers)
        {
            this.CheckPickData(data);
            Dictionary<string, List<string>> container2PackIDList = new Dictionary<string, List<string>>();

            SetDataContainer(data, containers);

            var containerDictionary = data.GroupBy(p => p.BoxCode).ToDictionary(p => p.Key, p => p.ToList());


            foreach (var kv in containerDictionary)
            {
                string containerID = kv.Key;
                var datalist = kv.Value;
                LogEx.LogBusiness("容器:" + containerID + ",开始操作!");
                try
                {
                    var packIDList = BelremexPickDone(datalist, containerID);
                    if (packIDList != null && packIDList.Count > 0)
                    {
                        if (!container2PackIDList.ContainsKey(containerID))
                        {
                            container2PackIDList.Add(containerID, packIDList);
                        }
                        else
                        {
                            container2PackIDList[containerID].AddRange(packIDList);
                        }

                    }
                }
                catch (Exception exp)
                {
                    LogEx.LogBusiness("容器:" + containerID + ",异常信息:" + exp.Message + ",异常信息的参数:" + Newtonsoft.Json.JsonConvert.SerializeObject(datalist) + "!");
                    throw exp;
                }
                LogEx.LogBusiness("容器:" + containerID + ",结束操作");
            }
            return container2PackIDList;
        }

        private void CheckPickData(IEnumerable<BelremexVoicePickCallBackDTO> data)
        {
            if (data.Any(c => c.ShippingPickDetails == null || c.ShippingPickDetails.Count == 0))
            {
                string err = C.R("以下分配明细非开放状态或信息未查询到，不能确认拣货：");
                foreach (var item in data)
                {
                    if (item.ShippingPickDetails == null || item.ShippingPickDetails.Count == 0)
                    {
                        err += $" ORDER_LINE_ID={item.Line} and SKU_ID={item.ProCode} and Loc={item.LocCode}";
                    }
                }
                throw new Exception(err);
            }

            if (data.Any(c => c.QtyReal == 0))
            {
                throw new Exception(C.R("拣货数量不能为0"));
            }
        }

        private void ProcessBelremexVoicePickCancel(IEnumerable<BelremexVoicePickCallBackDTO> data)
        {
            var orderIds = data.Select(c => c.Code).Distinct();
            var result = _outboundInfoService.CancelAllocate(string.Join(",", orderIds), null, null, null);
            if (result.Any(c => c.IS_OK == "N"))
            {
                throw new BusinessException(string.Join(",", result.Select(c => c.ERROR_MSG)));
            }
        }

        private void SetDataContainer(IEnumerable<BelremexVoicePickCallBackDTO> data,
                                      IEnumerable<shipping_container> containers)
        {
            foreach (var item in data)
            {
                item.ShippingContainer = containers.FirstOrDefault(c => c.SHIPPING_CONTAINER_ID == item.BoxCode);
            }
        }

        private void ProcessBelremexVoicePickMark(List<BelremexVoicePickCallBackDTO> data)
        {
            var details = data.SelectMany(c => c.ShippingPickDetails).ToList();
            var orderIds = details.Select(c => c.SHIPPING_ORDER_ID).Distinct().ToList();

            foreach (var shippingorderId in orderIds)
            {
                var pickIds = string.Join(",", details.Where(c => c.SHIPPING_ORDER_ID == shippingorderId).Select(c => c.PICK_ID));
                var dResult = _outboundInfoService.DetailCancelAllocate(shippingorderId, pickIds, null);
                if (dResult.Any(c => c.IS_OK == "N"))
                {
                    throw new BusinessException(string.Join(",", dResult.Select(c => c.ERROR_MSG)));
                }
            }
        }

        private List<string> BelremexPickDone(List<BelremexVoicePickCallBackDTO> data, string code)
        {
            var container = data.First().ShippingContainer;
            var crudPackDetail = unity.Resolve<CrudRepository<pack_detail>>();
            var crudOrderDetail = unity.Resolve<CrudRepository<shipping_order_detail>>();
            var crudPickDetail = unity.Resolve<CrudRepository<shipping_pick_detail>>();
            var crudShippingOrder = unity.Resolve<CrudRepository<shipping_order>>();
            // 实际仓库编号
            var wareHouse = unity.Resolve<WHConfigQueryDTO>();

            if (container == null)
            {
                throw new BusinessException(C.R("(container)容器信息为空,查询的容器号为containerID:" + code + ",异常传入值:" + Newtonsoft.Json.JsonConvert.SerializeObject(data)));
            }
            if (!new List<int?> { ShippingContainerStatus.New, ShippingContainerStatus.PartPick }.Contains(container.STATUS))
            {
                LogEx.LogBusiness("出库托盘不是[开放或部分拣货]状态,容器号:" + container.SHIPPING_CONTAINER_ID + ",异常传入值:" + Newtonsoft.Json.JsonConvert.SerializeObject(data));
                throw new BusinessException(C.R((string.Format("{0}," + C.R("出库托盘不是[开放或部分拣货]状态"), container.SHIPPING_CONTAINER_ID))));
            }
            // 本次出库的货品包装信息PACK_ID
            var packIDList = data.SelectMany(p => p.ShippingPickDetails).Select(c => c.PACK_ID).Distinct().ToList();
            var packDetailList = crudPackDetail.GetByQuery(p => packIDList.Contains(p.PACK_ID), true, false);
            if (packDetailList == null || !packDetailList.Any())
            {
                throw new BusinessException(C.R("Pick的Done操作异常,找不到货品的包装信息不存在,货品代码:"
                                            + string.Join(",", packIDList)));
            }

            var records = data.GroupBy(g => g.Code);
            List<string> orderIdList = new List<string>();
            foreach (var recordGroup in records)
            {
                var processor = unity.Resolve<PickProcessor>();
                processor.ResetDetailInfo();
                processor.IgnoreStatus();
                processor.UpdateWave = false;
                decimal procQty = 0;
                foreach (var work in recordGroup.GroupBy(c => new { c.Code, c.Line }))
                {
                    // 判断作业重复扫描
                    var isContinue = this.ProccessOneLine(data, recordGroup.Key, work.Key.Line
                        , crudOrderDetail, crudShippingOrder, processor, packDetailList
                        , wareHouse, crudPickDetail, out procQty, orderIdList);
                    if (isContinue)
                    {
                        break;
                    }
                }

                processor.UpdateOrderInfo(procQty);
                if (!string.IsNullOrEmpty(processor.ExecSqlStr))
                {
                    _unitofWork.DataContext.Database.ExecuteSqlRaw(processor.ExecSqlStr);
                }

                processor.UpdateOrderStatus();
                if (processor.ShppingOperations != null && processor.ShppingOperations.Any())
                {
                    foreach (var operation in processor.ShppingOperations.Where(c=>!c.OPERATION_LOG.Contains("语音拣货,容器号")).ToList())
                    {
                        operation.OPERATION_LOG = C.R($"{operation.OPERATION_LOG},语音拣货,容器号：{code}");
                        unity.Resolve<CrudRepository<shipping_operation>>().Insert(operation);
                    }
                }
                _unitofWork.Commit(true);
                processor.SendMessageToOMS();
            }
            ShippingContainerService shippingcontainerProcess = unity.Resolve<ShippingContainerService>();
            shippingcontainerProcess.SetData(code, container.CUSTOMER_ID);
            shippingcontainerProcess.SetOptions(new ShippingOrderOptions { IsNotReloadDetail = true });
            shippingcontainerProcess.Attached(orderIdList);
            _unitofWork.Commit(true);
            // 获取波次号, 返回给调用服务端, 需要处理一下作业和波次号
            var shippingOrderIds = data.Select(c => c.Code);
            return unity.Resolve<CrudRepository<wave_detail>>()
                .GetQueryableByQuery(q => shippingOrderIds.Contains(q.SHIPPING_ORDER_ID))
                .Select(s => new { WAVE_ID = s.WAVE_ID, SHIPPING_ORDER_ID = s.SHIPPING_ORDER_ID }).ToList()
                .Select(s => s.WAVE_ID).Distinct().ToList();

        }

    }

}
