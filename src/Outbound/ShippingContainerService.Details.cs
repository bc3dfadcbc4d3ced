/*
 * Manages the detail lines of a shipping container. The entry points are MergeDetails,
 * UpdateDetails and the AddDetails overloads. Each first checks the loaded container _order and
 * its status. It then adds quantities onto existing lines with the same PICK_ID, or inserts new
 * lines with the next LINE_ID. After that it refreshes container totals through
 * UpdateOrderByNewDetails and the total updaters. The add paths also flag the picked rows as
 * loaded. Setters such as SetOperationStatus, SetContainerStatus and SetPickDetails store shared
 * state on the instance, so they must run before the calls that read it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Quantum.Framework;
using Quantum.Framework.MessageExhibition;
using Quantum.Framework.ProcessExtendInfo;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Message.Business;
using SCM.Contract.WebWork.IService;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.ExtModels;
using SCM.WMS7.Model.ExtModels.Param;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Core.BaseService;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound.Query;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace SCM.WMS7.Service.Outbound
{
    ///<summary><para>Represents the {shipping_container」service.</para></summary>
    public partial class ShippingContainerService : BaseService, IShippingContainerService
    {

        /// <summary>
        /// 校验是否拣选审核完成
        /// </summary>
        private void ChcekAllRevewed()
        {

            // Throws on the first line whose reviewed quantity is below its container quantity,
            // naming that line's SKU. A null REVIEW_QTY counts as 0, so REVIEW_QTY null with
            // SCONTAINER_QTY 5 fails (0 < 5).
            var details = GetDetailsById(_order.SHIPPING_CONTAINER_ID);
            foreach (var detail in details)
            {
                if (detail.REVIEW_QTY.GetValueOrDefault() < detail.SCONTAINER_QTY)
                {
                    throw new BusinessException(string.Format(C.R("Outbound_000327"), detail.SKU_ID));
                }
            }

        }

        /// <summary>
        /// 合并箱明细
        /// </summary>
        /// <param name="newDetailDTOs"></param>
        /// <param name="targetContainerDetailModels"></param>
        public void MergeDetails(List<ShippingContainerDetailEditDTO> newDetailDTOs, List<shipping_container_detail> targetContainerDetailModels = null)
        {
            // Merging is only allowed while the container is New, PartPick or Pick.
            CheckExist();
            CheckOrderStatus(
                ShippingContainerStatus.New,
                ShippingContainerStatus.PartPick,
                ShippingContainerStatus.Pick
                );

            // CheckCustomer takes pick details, so each distinct shipping order id is wrapped in a
            // stub shipping_pick_detail carrying only that id.
            CheckCustomer(
                newDetailDTOs.Select(n => n.SHIPPING_ORDER_ID).Distinct().Select(n => new shipping_pick_detail { SHIPPING_ORDER_ID = n })
                .ToList());

            if (targetContainerDetailModels == null)
            {
                targetContainerDetailModels = GetDetailsById(_order.SHIPPING_CONTAINER_ID);
            }

            var newDetailModels = AutoMapperTool.Map<List<ShippingContainerDetailEditDTO>, List<shipping_container_detail>>(newDetailDTOs);
            var newDetailPickIds = newDetailModels.Select(n => n.PICK_ID).ToList();

            // Only existing lines whose PICK_ID also appears in the incoming set can receive
            // merged quantities; incoming lines without a match are inserted.
            var targetDetailModels = targetContainerDetailModels.Where(n => newDetailPickIds.Contains(n.PICK_ID)).ToList();

            var lineId = targetContainerDetailModels.Count == 0 ? 0 : targetContainerDetailModels.Max(n => n.LINE_ID.GetValueOrDefault());

            lineId += 1;
            var newInsertModels = new List<shipping_container_detail>();

            foreach (var newDetail in newDetailModels)
            {

                // A match adds the incoming quantity, gross and net weight and volume onto the
                // existing line instead of creating a second line for the same pick, e.g. existing
                // quantity 3 plus incoming 2 gives 5.
                var targetDetail = targetDetailModels.FirstOrDefault(n => n.PICK_ID == newDetail.PICK_ID);
                if (targetDetail != null)
                {
                    targetDetail.SCONTAINER_QTY = targetDetail.SCONTAINER_QTY + newDetail.SCONTAINER_QTY;
                    targetDetail.TOTAL_GROSS_WGT = targetDetail.TOTAL_GROSS_WGT + newDetail.TOTAL_GROSS_WGT;
                    targetDetail.TOTAL_NET_WGT = targetDetail.TOTAL_NET_WGT + newDetail.TOTAL_NET_WGT;
                    targetDetail.TOTAL_VOLUME = targetDetail.TOTAL_VOLUME + newDetail.TOTAL_VOLUME;

                    CommonMethod.AutoFillModelData(targetDetail, _unity, true, true);
                }
                else
                {
                    newDetail.SHIPPING_CONTAINER_ID = _order.SHIPPING_CONTAINER_ID;
                    // Post-increment assigns the current number and then advances it, so inserted
                    // lines get consecutive LINE_IDs in input order.
                    newDetail.LINE_ID = lineId++;
                    CommonMethod.AutoFillModelData(newDetail, _unity, true, true);
                    // The insert is only queued here; MergeDetails never commits, so the caller's
                    // unit of work must save it.
                    _repo.Insert(newDetail);
                    newInsertModels.Add(newDetail);
                }

            }

            // UpdateOrderByNewDetails receives only the inserted lines. UpdateOrderTotal receives
            // every incoming DTO, including those merged into existing lines.
            UpdateOrderByNewDetails(newInsertModels);
            UpdateOrderTotal(newDetailDTOs, true);
            targetContainerDetailModels.AddRange(newInsertModels);


        }



        public bool IsCheckShippingOrderMatch { get; set; }

        /// <summary>
        /// 更新箱明细
        /// </summary>
        /// <param name="detailDTOs"></param>
        public void UpdateDetails(List<ShippingContainerDetailEditDTO> detailDTOs)
        {
            // Same flow as MergeDetails, with three differences: it also runs
            // CheckShippingOrderMatch, always reloads the lines from the repository, and commits
            // when _isCommit is set.
            CheckExist();
            CheckOrderStatus(
                ShippingContainerStatus.New,
                ShippingContainerStatus.PartPick,
                ShippingContainerStatus.Pick
                );

            CheckCustomer(
                detailDTOs.Select(n => n.SHIPPING_ORDER_ID).Distinct().Select(n => new shipping_pick_detail { SHIPPING_ORDER_ID = n })
                .ToList());

            CheckShippingOrderMatch(detailDTOs);

            var originDetails = GetDetailsById(_order.SHIPPING_CONTAINER_ID);

            var newModels = AutoMapperTool.Map<List<ShippingContainerDetailEditDTO>, List<shipping_container_detail>>(detailDTOs);
            var pickIds = newModels.Select(n => n.PICK_ID).ToList();
            var targetDetails = originDetails.Where(n => pickIds.Contains(n.PICK_ID)).ToList();

            var lineId = originDetails.Count == 0 ? 0 : originDetails.Max(n => n.LINE_ID.GetValueOrDefault());

            lineId += 1;
            var newInsertModels = new List<shipping_container_detail>();

            foreach (var newDetail in newModels)
            {

                var targetDetail = targetDetails.FirstOrDefault(n => n.PICK_ID == newDetail.PICK_ID);
                if (targetDetail != null)
                {
                    targetDetail.SCONTAINER_QTY = targetDetail.SCONTAINER_QTY + newDetail.SCONTAINER_QTY;
                    targetDetail.TOTAL_GROSS_WGT = targetDetail.TOTAL_GROSS_WGT + newDetail.TOTAL_GROSS_WGT;
                    targetDetail.TOTAL_NET_WGT = targetDetail.TOTAL_NET_WGT + newDetail.TOTAL_NET_WGT;
                    targetDetail.TOTAL_VOLUME = targetDetail.TOTAL_VOLUME + newDetail.TOTAL_VOLUME;

                    CommonMethod.AutoFillModelData(targetDetail, _unity, true, true);
                }
                else
                {
                    newDetail.SHIPPING_CONTAINER_ID = _order.SHIPPING_CONTAINER_ID;
                    newDetail.LINE_ID = lineId++;
                    CommonMethod.AutoFillModelData(newDetail, _unity, true, true);
                    _repo.Insert(newDetail);
                    newInsertModels.Add(newDetail);
                }
            }

            UpdateOrderByNewDetails(newInsertModels);
            UpdateOrderTotal(detailDTOs, true);

            // When _isCommit is false, the inserts and changes stay pending until the caller
            // commits the unit of work.
            if (_isCommit)
            {
                _unitofWork.Commit();
            }
        }

        public void SetIsCheckCustomerSameByCustomerId(bool isByCustomerId)
        {
            // Only stores the flag on the instance; nothing in this file reads it.
            _isCheckCustomerSameByCustomerId = isByCustomerId;
        }

        /// <summary>
        /// 当前流程状态
        /// </summary>
        private shipping_container_status CurrentProcess
        {
            get
            {
                // Resolved once and cached in _currentProcess; later reads return the cached row
                // even if _status changes.
                if (_currentProcess == null)
                {
                    // Uses the rows preset by SetContainerStatus when present, otherwise queries
                    // the repository. The preset list is filtered by ORDER_ID because it may hold
                    // rows of other containers. Rows are ordered by SEQ_NO, and the first row
                    // whose STATUS equals _status is taken, or null if none matches.
                    var allProcess = _processes == null ? _repo.GetQueryableByQuery<shipping_container_status>(n => n.ORDER_ID == _order.SHIPPING_CONTAINER_ID, false).OrderBy(n => n.SEQ_NO).ToList() :
                                 _processes.Where(n => n.ORDER_ID == _order.SHIPPING_CONTAINER_ID).OrderBy(n => n.SEQ_NO).ToList();
                    _currentProcess = allProcess.FirstOrDefault(n => n.STATUS == _status);
                }
                return _currentProcess;
            }
        }

        public void SetContainerStatus(List<shipping_container_status> containerStatus)
        {
            // Both CurrentProcess and Processes read this list instead of querying, so set it
            // before they are first used.
            _processes = containerStatus;
        }

        /// <summary>
        /// 全部流程
        /// </summary>
        private List<shipping_container_status> Processes
        {
            get
            {
                if (_processes == null)
                {
                    // Loaded lazily on first access only. When SetContainerStatus supplied the
                    // list, Processes returns it as given, without the container filter
                    // CurrentProcess applies.
                    _processes = _repo.GetQueryableByQuery<shipping_container_status>(n => n.ORDER_ID == _order.SHIPPING_CONTAINER_ID, false)
                        .OrderBy(n => n.SEQ_NO).ToList();
                }
                return _processes;
            }
        }

        /// <summary>
        /// 所有流程定义
        /// </summary>
        private List<sys_code_detail> AllProcess
        {
            get
            {
                if (_allProcess == null)
                {
                    // Status code definitions are read once through SysCodeSetting and cached for
                    // the instance's lifetime.
                    var codedefine = new SysCodeSetting(SysCodeSetting.SHIPPING_CONTAINER_STATUS, _unity);
                    _allProcess = codedefine.Details.ToList();
                }
                return _allProcess;
            }
        }

        /// <summary>
        /// 添加箱明细
        /// </summary>
        /// <param name="pickDetails"></param>
        public void AddDetails(List<shipping_pick_detail> pickDetails, string lackNum)
        {
            // _status is reset to New before the checks run.
            _status = ShippingContainerStatus.New;
            CheckExist();
            // New and PartPick are always allowed. Any statuses added through SetOperationStatus
            // widen the set.
            var orderStatus = new List<int>() { ShippingContainerStatus.New, ShippingContainerStatus.PartPick };
            if (operationStatus != null && operationStatus.Any())
            {
                orderStatus.AddRange(operationStatus);
            }
            CheckOrderStatus(orderStatus.ToArray());

            CheckPickDetailStatus(pickDetails);

            CheckCustomer(pickDetails);

            // The distinct shipping order ids are recorded first, because
            // CheckShippingOrderCustomerName runs right after this.
            SetAttachShippingOrderIds(pickDetails.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList());

            CheckShippingOrderCustomerName();


            #region 保存箱明细信息

            // The container lines are built from the pick rows, with lackNum passed through, and
            // each is filled and queued for insert.
            var containerDetails = GenerateContainerDetails(pickDetails, lackNum);
            foreach (var containerDetail in containerDetails)
            {
                CommonMethod.AutoFillModelData(containerDetail, _unity, true, true);
                _repo.Insert(containerDetail);
            }

            _unitofWork.Commit();
            #endregion
            
            UpdateOrderByNewDetails(containerDetails);
            UpdateOrderTotalQty(new List<string> { _order.SHIPPING_CONTAINER_ID });
            _unitofWork.Commit();


            var pickIds = containerDetails.Select(n => n.PICK_ID).ToList();
            // With no lines generated, the pick rows are left unflagged.
            if (pickIds.Count > 0)
            {
                //更新装箱状态
                var setValue = new Dictionary<string, string>()
                    {
                        {nameof(shipping_pick_detail.IS_LOAD),"Y"},
                        {nameof(shipping_pick_detail.CARTON_TYPE),pickCartonType[Order.CONTAINER_CREATION_MODE]},
                        {"IS_BIND_CONTAINER","Y"}
                    };
                // The update runs as a direct SQL command rather than through tracked entities. It
                // sets IS_LOAD and IS_BIND_CONTAINER to Y, and CARTON_TYPE to the pickCartonType
                // entry for the container's creation mode, on every matching PICK_ID. The
                // dictionary lookup throws if that mode has no entry.
                var whereValue = new Dictionary<string, List<string>>
                    {
                        {nameof(shipping_pick_detail.PICK_ID),pickIds}
                    };
                CommonMethod.ExecuteUpdateSqlCommand(_unitofWork, nameof(shipping_pick_detail), setValue, whereValue);
            }
        }

        public void SetPickDetails(Dictionary<string, decimal> pickDic)
        {
            pickDetailsDic = pickDic;
        }

        public void SetDetailReview(bool rVal)
        {
            detailIsReview = rVal;
        }

        public void SetOperationStatus(params int[] status)
        {
            // Calls accumulate into the same list and duplicates are kept; nothing in this file
            // clears it, so the widened status set stays for later AddDetails calls.
            if (operationStatus == null)
            {
                operationStatus = new List<int>();
            }
            operationStatus.AddRange(status.ToList());
        }


        /// <summary>
        /// 添加箱明细
        /// </summary>
        /// <param name="pickids"></param>
        public void AddDetails(List<string> pickids)
        {
            // Every step below runs in one explicit database transaction, so a failure anywhere
            // rolls back the lines, the totals and the bind flags together.
            using (var tran = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    // Pick rows are read untracked, so they are handed on as plain values rather
                    // than entities the context will save.
                    var pickDetails = _repo.GetQueryableByQuery<shipping_pick_detail>(n => pickids.Contains(n.PICK_ID), false)
                  .AsNoTracking<shipping_pick_detail>()
                  .ToList();

                    // Fails when none of the given PICK_IDs exist; an empty id list lands here as
                    // well.
                    if (pickDetails.Count == 0)
                    {
                        throw new BusinessException(C.R("Outbound_000336"));
                    }

                    AddDetails(pickDetails);
                    _unitofWork.Commit();

                    #region 绑箱更改明细项绑箱标记

                    foreach (var detail in pickDetails)
                    {
                        //绑箱更改明细项绑箱标记
                        AttachPickFlag(detail);
                    }

                    _unitofWork.Commit();
                    #endregion

                    tran.Commit();
                }
                catch (Exception ex)
                {
                    // Any exception rolls back the transaction and is rethrown to the caller.
                    tran.Rollback();
                    throw ex;
                }
            }
        }

        public void AddDetails2(List<ShippingContainerDetailEditDTO> containerDetails)
        {
            // Unlike the DTO AddDetails overload, no transaction is opened here. The private
            // AddDetails then commits its two steps separately, so a failure after the first
            // commit keeps the saved lines.
            if (containerDetails == null || !containerDetails.Any())
            {
                throw new BusinessException("Outbound_000337");
            }


            AddDetails(AutoMapperTool.Map<List<ShippingContainerDetailEditDTO>, List<shipping_container_detail>>(containerDetails));
        }


        /// <summary>
        /// 添加箱明细
        /// </summary>
        /// <param name="containerDetails"></param>
        public void AddDetails(List<ShippingContainerDetailEditDTO> containerDetails)
        {
            // A ReadCommitted transaction wraps both commits of the private overload, so the lines
            // and the container totals are kept or rolled back together.
            using (var tran = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                try
                {
                    // The empty check is inside the try, so even this rejection passes through the
                    // rollback before rethrowing.
                    if (containerDetails == null || !containerDetails.Any())
                    {
                        throw new BusinessException("Outbound_000337");
                    }

                    AddDetails(AutoMapperTool.Map<List<ShippingContainerDetailEditDTO>, List<shipping_container_detail>>(containerDetails));
                    _unitofWork.Commit();
                    tran.Commit();
                }
                catch (Exception ex)
                {
                    tran.Rollback();
                    throw ex;
                }
            }
        }

        /// <summary>
        /// 添加箱明细
        /// </summary>
        /// <param name="containerDetails"></param>
        private void AddDetails(List<shipping_container_detail> containerDetails)
        {
            // This path takes ready-made lines, so it skips the pick-status and customer checks of
            // the pick-detail overload. It keeps the status check and the customer-name check.
            _status = ShippingContainerStatus.New;
            CheckExist();
            var orderStatus = new List<int>() { ShippingContainerStatus.New, ShippingContainerStatus.PartPick };
            if (operationStatus != null && operationStatus.Any())
            {
                orderStatus.AddRange(operationStatus);
            }
            CheckOrderStatus(orderStatus.ToArray());

            SetAttachShippingOrderIds(containerDetails.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList());
            CheckShippingOrderCustomerName();
       
            #region 保存箱明细信息
            foreach (var containerDetail in containerDetails)
            {
                // The lines are bound to the current container whatever container id the input
                // carried.
                containerDetail.SHIPPING_CONTAINER_ID = _order.SHIPPING_CONTAINER_ID;
                CommonMethod.AutoFillModelData(containerDetail, _unity, true, true);
            }

            // Lines are added straight to the context's set instead of through _repo.Insert. They
            // are saved by the next commit.
            _unitofWork.DataContext.shipping_container_detail.AddRange(containerDetails);
            _unitofWork.Commit();
            #endregion

            UpdateOrderByNewDetails(containerDetails);
            UpdateOrderTotalQty(new List<string> { _order.SHIPPING_CONTAINER_ID });
            _unitofWork.Commit();


            // Lines without a PICK_ID still contribute an entry, so the SQL update below runs
            // whenever any line was given.
            var pickIds = containerDetails.Select(n => n.PICK_ID).ToList();
            if (pickIds.Count > 0)
            {
                //更新装箱状态
                var setValue = new Dictionary<string, string>()
                    {
                        {nameof(shipping_pick_detail.IS_LOAD),"Y"},
                        {nameof(shipping_pick_detail.CARTON_TYPE),pickCartonType[Order.CONTAINER_CREATION_MODE]},
                        {"IS_BIND_CONTAINER","Y"}
                    };
                var whereValue = new Dictionary<string, List<string>>
                    {
                        {nameof(shipping_pick_detail.PICK_ID),pickIds}
                    };
                // Flags the source pick rows as loaded and bound, with the same values as the
                // pick-detail overload.
                CommonMethod.ExecuteUpdateSqlCommand(_unitofWork, nameof(shipping_pick_detail), setValue, whereValue);
            }
        }
    }
}
