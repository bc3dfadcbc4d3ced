/*
 * Shipping containers are queried, created, edited and deleted here. Containers are shared through
 * the `_order` field: `Create` sets it, and both `Edit` overloads and the `Delete` loop load it
 * before their checks run. Creation writes the container plus one status row per active workflow
 * step. Depending on `_isCommit`, both go straight to `_repo` or are queued on `_unitOfWorkWrap`.
 * Batch creation wraps many `Create` calls in one database transaction. Deletion processes each id
 * on its own, commits once, and then reports only the successful ids to an event log on a
 * background task.
 */
using Autofac;
using Dapper;
using FluentFTP;
using Newtonsoft.Json;
using Panda.DynamicWebApi;
using Quantum.Framework;
using Quantum.FrameWork;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Query;
using Quantum.FrameWorkCore.SCMToolFunc;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameworkEx.Drawing;
using SCM.Contract.Common;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Core;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Message;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.RelatedQuery;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.DeviceInteractiveTask;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.JsMessage;
using SCM.WMS7.Service.Common.Message;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.DataDefaultRule;
using SCM.WMS7.Service.Common.ServiceExtensions;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System.Reflection;
using System.Linq.Expressions;
using System.Data.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using SCM.Contract.WMS7.IService;

namespace SCM.WMS7.Service.Outbound
{
    public partial class ShippingContainerService : BaseService
        , IShippingContainerService
    {
        public Dictionary<string, List<ShippingOrderQueryDTO>> SearchDetailOrderInfos(List<string> shippingContainerIds)
        {
            // Rows are first collapsed per container and order pair, keeping the smallest external
            // order id. They are then grouped per container in memory. For example, rows
            // (C1,O1,E2), (C1,O1,E1) and (C1,O2,E3) give C1 → [(O1,E1),(O2,E3)]. Containers with
            // no detail rows get no key, and an empty id list yields an empty dictionary.
            return _repo.GetQueryableByQuery<shipping_container_detail>(n => shippingContainerIds.Contains(n.SHIPPING_CONTAINER_ID), false).AsNoTracking()
                .GroupBy(n => new { n.SHIPPING_CONTAINER_ID, n.SHIPPING_ORDER_ID })
                .Select(n => new { n.Key.SHIPPING_CONTAINER_ID, n.Key.SHIPPING_ORDER_ID, EXTERNAL_ORDER_ID = n.Min(m => m.EXTERNAL_ORDER_ID) })
                .ToList().GroupBy(n => n.SHIPPING_CONTAINER_ID, (key, g) =>
                {
                    return new { SHIPPING_CONTAINER_ID = key, OrderInfos = g.ToList() };
                }).ToDictionary(n => n.SHIPPING_CONTAINER_ID, n =>
                {
                    return n.OrderInfos.Select(m => new ShippingOrderQueryDTO
                    {
                        SHIPPING_ORDER_ID = m.SHIPPING_ORDER_ID,
                        EXTERNAL_ORDER_ID = m.EXTERNAL_ORDER_ID
                    }).ToList();
                });
        }
        public List<ShippingContainerDetailQueryDTO> SearchDetailQtyGroupByWave(List<string> waveIds)
        {
            var query = _repo.GetQueryableByQuery<shipping_container_detail>((i) => waveIds.Contains(i.WAVE_ID), false);
            // Only the three needed columns are fetched, and the grouping and summing happen in
            // memory. Null quantities count as 0, so a wave with REVIEW_QTY 2 and null and
            // SCONTAINER_QTY 5 and 3 gives 2 and 8. Waves without details are absent from the
            // result.
            return query.Select(n => new { n.WAVE_ID, n.SCONTAINER_QTY, n.REVIEW_QTY }).ToList()
                .GroupBy(n => n.WAVE_ID).Select(n =>
                {
                    return new ShippingContainerDetailQueryDTO
                    {
                        WAVE_ID = n.Key,
                        REVIEW_QTY = n.Sum(m => m.REVIEW_QTY ?? 0),
                        SCONTAINER_QTY = n.Sum(m => m.SCONTAINER_QTY ?? 0),
                    };
                }).ToList();
        }

        /// <summary>
        /// 根据多个配送容器Id并返回多个配送容器Id
        /// </summary>
        /// <param name="dtoList"></param>
        /// <returns></returns>
        public List<string> BatchCreate(List<ShippingContainerEditDTO> dtoList)
        {
            // The ids are collected in input order, one per DTO.
            List<string> containers = new List<string>();
            //此处采用本地事务，发生异常时进行回滚,提高sql语句性能
            using (var transaction = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    foreach (var dto in dtoList)
                    {
                        // Passing true means an id supplied in the DTO is kept but must not exist
                        // yet. A DTO without an id still gets a generated one.
                        var shippingContainer = Create(dto, true);
                        containers.Add(shippingContainer);
                    }
                    // The unit of work is flushed before the transaction commits, so its pending
                    // changes become part of the same transaction.
                    this._unitofWork.Commit();
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    // Any failing DTO rolls back every container in the batch. The error is
                    // rethrown as a BusinessException that keeps only the original message.
                    transaction.Rollback();
                    throw new BusinessException(ex.Message);
                }
            }
            return containers;
        }

        public string Create(ShippingContainerEditDTO dto, bool isAppointId = false, bool isSetDefault = true, string OwnerId = null)
        {
            CheckRequired(dto);
            // Owner-specific default rules are applied to the DTO before mapping, so the entity
            // picks them up. Without an owner id, the DTO is mapped as given.
            if (!string.IsNullOrEmpty(OwnerId))
            {
                var processor = _unity.Resolve<DataDefaultRuleShippingContainerProcessor>();
                processor.Init(OwnerId);
                processor.SetShippingContainerData(dto);
                processor.SetDataDefault(dto);
            }
            shipping_container order = WmsAutoMapper.Mapper.Map<ShippingContainerEditDTO, shipping_container>(dto);
            //如果没有指定配送容器Id,此处重新生成一个;并不判断是否存在
            if (!isAppointId || string.IsNullOrEmpty(order.SHIPPING_CONTAINER_ID))
            {
                // A preset `_shippingContainerId` takes priority over generating a new id.
                order.SHIPPING_CONTAINER_ID = string.IsNullOrEmpty(_shippingContainerId) ? GenerateId() : _shippingContainerId;
            }
            else
            {
                // An appointed id that is already used throws Outbound_000312 before anything is
                // inserted.
                CheckAleadyExist(order.SHIPPING_CONTAINER_ID);
            }
            if (isSetDefault)
            {
                SetDefaultFields(order);
            }
            else
            {
                // When defaults are skipped, only the automatic model fields are filled.
                CommonMethod.AutoFillModelData(order, _unity, true, true);
            }
            // `_isCommit` chooses between writing through `_repo` immediately and queuing on
            // `_unitOfWorkWrap` for a later commit. The same choice is repeated for the status
            // rows below.
            if (_isCommit)
            {
                _repo.Insert(order);
            }
            else
            {
                _unitOfWorkWrap.Insert(order);
            }
            // `_order` is set before the status rows are built. Callers such as `Create(details)`
            // read it afterwards.
            _order = order;
            var allProcess = AllProcess;
            _processes = new List<shipping_container_status>();
            // Steps are walked in SEQ_NO order, and only active ones not in `notIncludeProcess`
            // become rows. `Convert.ToInt32` throws if a SYS_CODE is not numeric.
            foreach (var sys in allProcess.OrderBy(n => n.SEQ_NO))
            {
                if ("Y".Equals(sys.IS_ACTIVE))
                {
                    int status = Convert.ToInt32(sys.SYS_CODE);
                    if (!notIncludeProcess.Contains(status))
                    {
                        var process = new shipping_container_status
                        {
                            GUID = CommonMethod.GenerateGUID(),
                            ORDER_ID = order.SHIPPING_CONTAINER_ID,
                            SEQ_NO = sys.SEQ_NO,
                            STATUS = status,
                            STATUS_NAME = sys.SYS_CODE_DESCR_CH
                        };
                        // The New step is always stamped as executed now by the current user.
                        if (process.STATUS == (int)ShippingContainerStatus.New)
                        {
                            process.EXECUTE_B_DATE = DateTime.Now;
                            process.EXECUTE_E_DATE = DateTime.Now;
                            process.EXECUTE_BY = User.UserID;
                        }
                        //释放状态补时间
                        if (dto.STATUS.HasValue && dto.STATUS > 0 && process.STATUS <= dto.STATUS)
                        {
                            // Every step whose status is at or below the requested status is also
                            // stamped. For example, with steps 10, 20, 30 and 40 and dto.STATUS
                            // 30, the first three get times and 40 stays empty.
                            process.EXECUTE_B_DATE = DateTime.Now;
                            process.EXECUTE_E_DATE = DateTime.Now;
                            process.EXECUTE_BY = User.UserID;
                        }
                        CommonMethod.AutoFillModelData(process, _unity, true, true);
                        _processes.Add(process);
                    }
                }
            }
            if (_isCommit)
            {
                // The whole list is reset for each call, so only this container's steps are
                // written.
                _repo.BatchInsert(_processes.ToArray());
            }
            else
            {
                _unitOfWorkWrap.Insert(_processes);
            }

            this.Commit();
            // The operation log follows the same commit mode as the inserts.
            this.OperationLog(new List<string>() { order.SHIPPING_CONTAINER_ID }, "OutboundInfoService_000419", "SHIPPING_CONTAINER", _isCommit, _unitOfWorkWrap);
            return order.SHIPPING_CONTAINER_ID;
        }


        public string Create()
        {
            // The DTO is built by `BuildPickOrder`. Passing true means an id in it is checked for
            // duplicates rather than replaced.
            var dto = BuildPickOrder();
            return Create(dto, true);
        }

        public string Create(List<shipping_pick_detail> details, bool isAppointId = true)
        {
            // The flag is raised before `BuildPickOrder` and `AddDetails` run.
            _isCreateOrder = true;
            var dto = BuildPickOrder();
            // Details are added after the header and status rows, using the `_order` that `Create`
            // just set.
            Create(dto, isAppointId);
            AddDetails(details);
            return _order.SHIPPING_CONTAINER_ID;
        }

        /// <summary>
        /// 根据指定配送容器Id来更新容器
        /// </summary>
        /// <param name="dto"></param>
        /// <returns></returns>
        public string CreateWithContainerId(ShippingContainerEditDTO dto)
        {
            // The container id is mandatory here and is never generated. An empty id throws
            // Outbound_000311.
            CheckRequired(dto);
            shipping_container order = WmsAutoMapper.Mapper.Map<ShippingContainerEditDTO, shipping_container>(dto);
            if (string.IsNullOrEmpty(order.SHIPPING_CONTAINER_ID))
            {
                throw new BusinessException(C.R("Outbound_000311"));
            }
            var existOrder = _repo.GetByID<shipping_container>(order.SHIPPING_CONTAINER_ID);
            if (existOrder != null)
            {
                // For an existing container only SCONTAINER_UDF3, and only when it is non-blank,
                // is taken from the DTO. Other DTO fields are ignored apart from the update stamp.
                if (!string.IsNullOrWhiteSpace(dto.SCONTAINER_UDF3))
                {
                    existOrder.SCONTAINER_UDF3 = dto.SCONTAINER_UDF3;
                }
                existOrder.UPDATED_DATE = DateTime.Now;

                existOrder.UPDATED_BY = UserContext.GetLoginUser().UserID;

                _repo.Update(existOrder);
            }
            else
            {
                // A new container gets default fields and is inserted directly through `_repo`,
                // regardless of `_isCommit`.
                SetDefaultFields(order);
                _repo.Insert(order);
                _order = order;
            }
            // Status steps are added only when the container was inserted. Only New is
            // stamped here, and dto.STATUS is not applied.
            var sysCode = new SysCodeSetting(SysCodeSetting.SHIPPING_CONTAINER_STATUS);
            foreach (var sys in sysCode.Details.OrderBy(n => n.SEQ_NO))
            {
                if (existOrder == null && "Y".Equals(sys.IS_ACTIVE))
                {
                    int status = Convert.ToInt32(sys.SYS_CODE);
                    if (!notIncludeProcess.Contains(status))
                    {
                        var process = new shipping_container_status
                        {
                            GUID = CommonMethod.GenerateGUID(),
                            ORDER_ID = order.SHIPPING_CONTAINER_ID,
                            SEQ_NO = sys.SEQ_NO,
                            STATUS = status,
                            STATUS_NAME = sys.SYS_CODE_DESCR_CH
                        };
                        if (process.STATUS == (int)ShippingContainerStatus.New)
                        {
                            process.EXECUTE_B_DATE = DateTime.Now;
                            process.EXECUTE_E_DATE = DateTime.Now;
                            process.EXECUTE_BY = User.UserID;
                        }
                        CommonMethod.AutoFillModelData(process, _unity, true, true);
                        _repo.Insert(process);
                    }
                }
            }
            // The unit of work is always committed directly here, unlike `Create`.
            _unitofWork.Commit();
            return order.SHIPPING_CONTAINER_ID;
        }

        private void CheckAleadyExist(string shippingContainerId)
        {
            var existOrder = _repo.GetByID<shipping_container>(shippingContainerId);
            if (existOrder != null)
            {
                throw new BusinessException(C.R("Outbound_000312"));
            }
        }

        /// <summary>
        /// Both the customer and the creation mode must be non-empty, and the customer is checked
        /// first.
        /// </summary>
        private void CheckRequired(ShippingContainerEditDTO dto)
        {
            if (string.IsNullOrEmpty(dto.CUSTOMER_ID))
            {
                throw new BusinessException(C.R("Outbound_000313"));
            }
            if (string.IsNullOrEmpty(dto.CONTAINER_CREATION_MODE))
            {
                throw new BusinessException(C.R("Outbound_000314"));
            }
        }

        public void Edit()
        {
            // This overload works on the already loaded `Order`, applying extended info before the
            // update.
            CheckExist();
            UpdateOrderByExtendInfo();
            _repo.Update(Order);
            this._unitofWork.Commit();
            var dt = _unity.Resolve<DeviceInteractiveTaskBase>(Module.Out.ToString());
            // The device task is sent only after the commit, so a device sees saved data.
            if (dt.HasTask("Edit"))
            {
                dt.SendTask("Edit", Order, Details);
            }
            this.OperationLog(new List<string>() { Order.SHIPPING_CONTAINER_ID }, "OutboundInfoService_000420", "SHIPPING_CONTAINER");
        }

        public void Edit(ShippingContainerEditDTO dto)
        {
            // `_order` must be loaded before the checks, which read it.
            _order = GetOrder(dto.SHIPPING_CONTAINER_ID);
            CheckExist();
            CheckOrderStatus();
            CheckNotChangeField(dto);
            // The DTO is mapped onto the loaded entity, and defaults are then re-applied over the
            // mapped values.
            _order = WmsAutoMapper.Mapper.Map(dto, _order);
            SetDefaultFields(_order);
            _repo.Update(_order);
            this._unitofWork.Commit();
            this.OperationLog(new List<string>() { dto.SHIPPING_CONTAINER_ID }, "OutboundInfoService_000420", "SHIPPING_CONTAINER");
        }

        private void CheckNotChangeField(ShippingContainerEditDTO dto)
        {
            // An empty flag is normalised to "N" on the DTO itself before comparing. For example,
            // a stored "Y" with an empty DTO value becomes "Y" vs "N" and throws.
            if (string.IsNullOrEmpty(dto.IS_ORDER_LOAD))
            {
                dto.IS_ORDER_LOAD = "N";
            }
            if (this.Order.IS_ORDER_LOAD != dto.IS_ORDER_LOAD)
            {
                // The message is formatted with the field's display label.
                throw new BusinessException(string.Format(C.R("Outbound_000315"), C.R("IS_ORDER_LOAD")));
            }
        }

        public List<SyncResult> Delete(List<string> shippingContainerIds)
        {
            var sr = new List<SyncResult>();
            var excepts = new List<String>();
            // Each id is checked and deleted on its own. A failure is recorded with IS_OK "N" and
            // its message, and the loop continues. For example, ids A and B with B in a blocked
            // status give [A:Y, B:N], and only A is notified and logged.
            foreach (var shippingContainerId in shippingContainerIds)
            {
                try
                {
                    _order = GetOrder(shippingContainerId);
                    CheckExist();
                    CheckOrderStatus();
                    CheckCreateMode();
                    CheckHasAttached();
                    Delete();
                    UpdataStockupReleaseStatus();
                    sr.Add(new SyncResult { DATA_ID = shippingContainerId, IS_OK = "Y" });
                }
                catch (Exception e)
                {
                    excepts.Add(shippingContainerId);
                    sr.Add(new SyncResult { DATA_ID = shippingContainerId, IS_OK = "N", ERROR_MSG = e.Message });
                }
            }
            // One commit covers every id processed in the loop.
            _unitofWork.Commit();
            ///删除异步通知其他WMS服务
            TaskContextExtensions.RunAsync(new TaskContextWithWh(_unity), taskUnity =>
            {
                // The message runs on a background task with its own warehouse context, so this
                // method returns without waiting for it.
                SendDeleteMessage(taskUnity, shippingContainerIds.Where(s => !excepts.Contains(s)).ToList());
            });
            this.OperationLog(shippingContainerIds.Where(s => !excepts.Contains(s)).ToList(), "OutboundInfoService_000421", "SHIPPING_CONTAINER");
            return sr;
        }

        /// <summary>
        /// 删除数据时，发送REDIS消息
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="containerIds"></param>
        public void SendDeleteMessage(Quantum.Framework.IWmsWorkContext unity, List<string> containerIds)
        {
            // The user and session are read on the calling thread, while the warehouse comes from
            // the passed context.
            var u = Utility.GetLoginUser();
            var userSessionId = Utility.GetUserSessionID();
            var whGid = CommonMethod.GetWhGid(unity);
            // Each container becomes a tuple whose first item is JSON holding the id and warehouse
            // and whose second item is the bare id. An empty list saves no entries.
            MessageTool.SaveEventLogs("WMS", "容器明细删除", containerIds.Select(x => new Tuple<string, string>(Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(new
            {
                colValue = x,
                wh = whGid
            }, false), x)).ToList(), u, userSessionId, null, null, whGid, CommonMethod.GetWh(unity), null);
        }
    }
}
