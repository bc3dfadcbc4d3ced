/*
 * Handles voice-pick callbacks for a shipping container in two ways: one cancels allocation of the
 * reported pick lines, the other confirms the picks. Confirmation checks the container and pack
 * data, then groups records by Code. Each group runs through a fresh PickProcessor via
 * ProccessOneLine, which also fills a shared order id list. The processor's SQL, order status and
 * operation logs are then applied and committed per group before messages go out. Finally the
 * container is attached to the collected orders, committed again, and the distinct wave ids of
 * those orders are returned.
 */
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






        /// <summary>
        /// Works one distinct SHIPPING_ORDER_ID at a time and stops at the first order whose result
        /// has any IS_OK of "N", throwing all its error messages joined by commas; orders handled
        /// before it are not revisited by this loop.
        /// </summary>
        private void ProcessBelremexVoicePickMark(List<BelremexVoicePickCallBackDTO> data)
        {
            var details = data.SelectMany(c => c.ShippingPickDetails).ToList();
            var orderIds = details.Select(c => c.SHIPPING_ORDER_ID).Distinct().ToList();

            foreach (var shippingorderId in orderIds)
            {
                // For example, details with PICK_ID P1 and P2 under order O1 produce "P1,P2" for a
                // single cancel call.
                var pickIds = string.Join(",", details.Where(c => c.SHIPPING_ORDER_ID == shippingorderId).Select(c => c.PICK_ID));
                var dResult = _outboundInfoService.DetailCancelAllocate(shippingorderId, pickIds, null);
                if (dResult.Any(c => c.IS_OK == "N"))
                {
                    throw new BusinessException(string.Join(",", dResult.Select(c => c.ERROR_MSG)));
                }
            }
        }

        /// <summary>
        /// Expects data to be non-empty, since First throws otherwise; the container is taken from
        /// the first record only and code is used both in messages and to identify the container
        /// when attaching.
        /// </summary>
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
            // Only New or PartPick containers may be picked; anything else is logged with the full
            // input before the exception is raised.
            if (!new List<int?> { ShippingContainerStatus.New, ShippingContainerStatus.PartPick }.Contains(container.STATUS))
            {
                LogEx.LogBusiness("出库托盘不是[开放或部分拣货]状态,容器号:" + container.SHIPPING_CONTAINER_ID + ",异常传入值:" + Newtonsoft.Json.JsonConvert.SerializeObject(data));
                throw new BusinessException(C.R((string.Format("{0}," + C.R("出库托盘不是[开放或部分拣货]状态"), container.SHIPPING_CONTAINER_ID))));
            }
            // 本次出库的货品包装信息PACK_ID
            var packIDList = data.SelectMany(p => p.ShippingPickDetails).Select(c => c.PACK_ID).Distinct().ToList();
            var packDetailList = crudPackDetail.GetByQuery(p => packIDList.Contains(p.PACK_ID), true, false);
            // Fails when none of the PACK_IDs referenced by the pick details has pack detail rows.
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
                // Lines are taken per Code and Line within the group; once ProccessOneLine returns
                // true the remaining lines of that group are skipped, and procQty keeps the value
                // from the last line processed.
                foreach (var work in recordGroup.GroupBy(c => new { c.Code, c.Line }))
                {
                    // 判断作业重复扫描
                    var isContinue = this.ProccessOneLine(data, recordGroup.Key, work.Key.Line.ToDecimalOrNull()
                        , crudOrderDetail, crudShippingOrder, processor, packDetailList
                        , wareHouse, crudPickDetail, out procQty, orderIdList);
                    if (isContinue)
                    {
                        break;
                    }
                }

                // UpdateOrderInfo must run before ExecSqlStr is read, so the raw SQL it builds is
                // executed before order statuses are updated.
                processor.UpdateOrderInfo(procQty);
                if (!string.IsNullOrEmpty(processor.ExecSqlStr))
                {
                    _unitofWork.DataContext.Database.ExecuteSqlRaw(processor.ExecSqlStr);
                }

                processor.UpdateOrderStatus();
                if (processor.ShppingOperations != null && processor.ShppingOperations.Any())
                {
                    // Operations whose log already carries the voice-pick container marker are
                    // neither re-tagged nor inserted, so a log like "X" becomes "X,语音拣货,容器号：C1"
                    // once only.
                    foreach (var operation in processor.ShppingOperations.Where(c=>!c.OPERATION_LOG.Contains("语音拣货,容器号")).ToList())
                    {
                        operation.OPERATION_LOG = C.R($"{operation.OPERATION_LOG},语音拣货,容器号：{code}");
                        unity.Resolve<CrudRepository<shipping_operation>>().Insert(operation);
                    }
                }
                // Each Code group is committed separately, and OMS messages are sent only after
                // that group's commit succeeds.
                _unitofWork.Commit(true);
                processor.SendMessageToOMS();
            }
            // Attachment happens once, after all groups, using every order id gathered by
            // ProccessOneLine.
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
