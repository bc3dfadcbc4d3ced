/*
 * Manages delivery requests raised against purchase contract lines: a paged search limited by the
 * user's vendor authority, editing a request's quantity and date, batch delete, batch audit that
 * creates or extends inbound receipts, and batch reject that closes those receipts. The helpers
 * share instance fields instead of passing values. Set* methods load _orgDelivery,
 * _deliveryRequests, _purchaseContract(s) or _receipts, Check* methods validate those fields, and
 * ProcessPurchaseContract applies _sendQty to _purchaseContract. Each public method must therefore
 * run its steps in order (load, check, compute _sendQty, process) before committing through
 * _unitofWork. The picking part only stores parameters and resolves a target location into fields
 * for later steps.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Internal;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.Framework;
using Quantum.Framework.WebApp.Model;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseModels;
using Quantum.FrameWorkCore.BaseModels.Interface;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.Extend;
using Quantum.FrameWorkCore.EFEx.Extend.Common;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Utilities;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Log;
using SCM.RoleManage.DTO;
using SCM.RoleManage.IService;
using SCM.RoleManage.Model.Models;
using SCM.WMS7.DTO.BaseModels;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Log;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.LogService;
using Exception = System.Exception;
using String = System.String;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class MelveTiaService : AppServiceBase, IMelveTiaService
    {
        #region 进度计算
        /// <summary>
        /// 设置采购合同的预约状态
        /// </summary>
        private void ProcessPurchaseContractStatus()
        {
            // The equality test runs first, so a contract with PURCHASE_QTY 0 and APPOINTMENT_QTY
            // 0 becomes Appointment, not New. For example, with purchase 100: appointment 100
            // gives Appointment, 0 gives New, and 40 gives PartAppointment.
            _purchaseContract.APPOINTMENT_STATUS = _purchaseContract.APPOINTMENT_QTY == _purchaseContract.PURCHASE_QTY
                ? SydalioAppointmentStatus.Appointment
                : (_purchaseContract.APPOINTMENT_QTY == 0
                    ? SydalioAppointmentStatus.New
                    : SydalioAppointmentStatus.PartAppointment);
        }
        #endregion

        /// <summary>
        /// 根据条件分页查询送货申请
        /// </summary>
        /// <param name="param">查询参数</param>
        /// <returns>分页列表</returns>
        public List<DeliveryRequestQueryDTO> SearchDeliveryRequest(SearchParameters param)
        {
            // A null argument is replaced by a default parameter object, so the authority
            // condition can still be appended.
            if (param == null)
            {
                param = new SearchParameters();
            }

            //取授权数据条件
            param.QueryModel.Items.AddRange(CommonMethod.GetUserAuthorityCondition(_unity, new[] { "VENDOR" }));
            // The page query from GetByPage is mapped into a plain list, so the caller gets
            // materialised DTOs and not a deferred query.
            return WmsAutoMapper.Mapper.Map<IQueryable<delivery_request>, List<DeliveryRequestQueryDTO>>(_repo.GetByPage<delivery_request>(param), new List<DeliveryRequestQueryDTO>());
        }

        #region 编辑送货申请计划
        //获取送货计划
        private void SetDeliveryRequest(string guid)
        {
            // GetByID can yield no entity for an unknown guid; CheckDeliveryRequestIsExist must
            // run next so that a null _orgDelivery is reported as a business error.
            _orgDelivery = _repo.GetByID<delivery_request>(guid);
        }

        //获取送货计划
        private void SetDeliveryRequest(delivery_request model)
        {
            // The batch loops use this overload with a FirstOrDefault result, which is null when
            // an id was not among the loaded rows.
            _orgDelivery = model;
        }

        /// <summary>
        /// 检查送货申请计划是否存在
        /// </summary>
        private void CheckDeliveryRequestIsExist()
        {
            if (_orgDelivery == null)
            {
                throw new BusinessException(C.R("送货申请明细,数据不存在或已删除"));
            }
        }
        /// <summary>
        /// 检查送货申请计划状态
        /// </summary>
        private void CheckDeliveryRequestStatus()
        {
            // Only requests still in New status may be edited or deleted; an audited or closed
            // request raises an error naming its GUID.
            if (_orgDelivery.DELIVERY_REQUEST_STATUS != DeliveryRequestStatus.New)
                throw new BusinessException(C.R("送货申请明细" + _orgDelivery.GUID + ",非开放状态不允许操作"));
        }
        /// <summary>
        /// 修改送货申请计划
        /// </summary>
        /// <param name="guid">送货申请计划标识</param>
        /// <param name="sendQty">送货数量</param>
        /// <param name="sendDate">送货日期</param>
        public void EditDeliveryRequest(string guid, decimal sendQty, DateTime sendDate)
        {
            // Order matters here: _orgDelivery must be loaded and checked before its CGHTQDID is
            // used to fetch the contract, and _purchaseContract must be set before SetSendQty,
            // CheckSendQty and ProcessPurchaseContract read it.
            SetDeliveryRequest(guid);
            CheckDeliveryRequestIsExist();
            CheckDeliveryRequestStatus();
            _purchaseContract = _repo.GetByID<purchase_contract>(_orgDelivery.CGHTQDID);
            SetSendQty(sendQty);
            CheckSendQty();
            SetDefaultOwner();
            SetBeforeDay();
            // _sendDate must be assigned before CheckSendDate, which validates the field and not
            // the parameter.
            _sendDate = sendDate;
            CheckSendDate();
            // _sendQty comes from GetDecReduce(sendQty, CURRENT_SEND_QTY), so the stored quantity
            // is changed by that amount. If it is the difference, current 30 and requested 50 give
            // 20 and the request ends at 50.
            _orgDelivery.CURRENT_SEND_QTY = _orgDelivery.CURRENT_SEND_QTY + _sendQty;
            _orgDelivery.APPOINTMENT_SEND_DATE = sendDate;
            _orgDelivery.UPDATED_DATE = DateTime.Now;
            _orgDelivery.UPDATED_BY = _loginUser.UserID;
            ProcessPurchaseContract();

            // One commit saves the delivery request and the contract changes made by
            // ProcessPurchaseContract together.
            _unitofWork.Commit();
        }
        //这里，只有申请数量，是新加的
        private void SetSendQty(decimal sendQty)
        {
            // The result is stored in _sendQty, which later steps treat as the change against the
            // quantity already requested, not as a new total.
            _sendQty = CommonMethod.GetDecReduce(sendQty, _orgDelivery.CURRENT_SEND_QTY);
        }
        #endregion
        #region 删除送货申请计划
        //批量删除送货申请
        //获取送货申请计划
        private void SetDeliveryRequest(List<string> ids)
        {
            // All requests are loaded in one query; ids with no matching row are simply absent and
            // are caught per id in the delete loop.
            _deliveryRequests = _repo.GetByQuery<delivery_request>(n => ids.Contains(n.GUID));
        }
        /// <summary>
        /// 批量删除送货申请
        /// </summary>
        /// <param name="ids">送货申请计划标识列表</param>
        /// <returns>操作结果</returns>
        public List<SyncResult> DeleteDeliveryRequest(List<string> ids)
        {
            SetDeliveryRequest(ids);
            List<SyncResult> result = new List<SyncResult>();
            // The distinct contract ids let all affected purchase contracts load in one query
            // instead of one per request.
            var cghtqdids = _deliveryRequests.Select(n => n.CGHTQDID).Distinct();

            _purchaseContracts = _repo.GetByQuery<purchase_contract>(n => cghtqdids.Contains(n.CGHTQDID));

            //目前只能逐条处理,而不是批量处理
            foreach (string id in ids)
            {
                // Each id is resolved against the preloaded set, so an unknown id leaves
                // _orgDelivery null and is reported as a failed row by the check inside the try.
                SetDeliveryRequest(_deliveryRequests.FirstOrDefault(n => n.GUID == id));
                try
                {
                    CheckDeliveryRequestIsExist();
                    CheckDeliveryRequestStatus();
                    _purchaseContract = _purchaseContracts.FirstOrDefault(n => n.CGHTQDID == _orgDelivery.CGHTQDID);
                    CheckIsExist();
                    // Deleting releases the whole request quantity: the new quantity is taken as 0
                    // against CURRENT_SEND_QTY, and ProcessPurchaseContract applies that reduction
                    // to the contract.
                    _sendQty = CommonMethod.GetDecReduce(0, _orgDelivery.CURRENT_SEND_QTY);
                    ProcessPurchaseContract();
                    // The success row is added before Remove; Remove only marks the entity for
                    // deletion, and nothing reaches the database until the single commit after the
                    // loop.
                    result.Add(new SyncResult { DATA_ID = id, IS_OK = "Y" });
                    _unitofWork.DataContext.delivery_request.Remove(_orgDelivery);
                }
                catch (Exception ex)
                {
                    // A failing id is recorded with its message and the loop goes on with the next
                    // id, so one bad row does not block the rest.
                    result.Add(new SyncResult { DATA_ID = id, ERROR_MSG = ex.Message, IS_OK = "N" });
                }
            }
            // Removals and contract changes from all successful ids are saved in one commit; if
            // that commit throws, the exception escapes and no result list is returned.
            _unitofWork.Commit();
            return result;
        }
        #endregion
        #region 审核
        /// <summary>
        /// 批量审核送货申请,得到的结果会生成入库请求
        /// </summary>
        /// <param name="ids">送货计划标识列表</param>
        /// <returns>操作结果</returns>
        public List<SyncResult> AuditedDeliveryRequest(List<string> ids)
        {
            SetDeliveryRequest(ids);

            // The batch is all or nothing on status: any request not in New rejects the whole call
            // before any receipt work starts.
            if (_deliveryRequests.Any(n => n.DELIVERY_REQUEST_STATUS != DeliveryRequestStatus.New))
            {
                throw new BusinessException(C.R("非开放状态的送货申请明细不允许审核"));
            }
            //批量取入库数据
            SetReceipt();
            //批量创建入库单
            List<SyncResult> result = new List<SyncResult>();
            // Each (SO contract, JHMPSPCID, vendor) combination becomes one receipt, with one
            // detail line per request in the group.
            Dictionary<(string SO_CONTRACT_ID, string JHMPSPCID, string VENDOR_ID), List<delivery_request>> dict = _deliveryRequests.GroupBy(i => (i.SO_CONTRACT_ID, i.JHMPSPCID, i.VENDOR_ID))
                .ToDictionary(g => g.Key, g => g.ToList());

            //创建入库请求,按不同供应商生成入库请求
            v_receipt_list receipt;

            List<object> models = new List<object>();
            ReceiptEditDTO receiptEditDTO;
            InboundInfoService service = _unity.Resolve<InboundInfoService>();
            foreach (var item in dict)
            {
                models = new List<object>();
                // An existing receipt is reused only if it matches all three key parts and is
                // still New; receipts in other states lead to a new header.
                receipt = _receipts.FirstOrDefault(n =>
                 n.EXTERNAL_RECEIPT_ID == item.Key.SO_CONTRACT_ID &&
                 n.EXTERNAL_RECEIPT_ID2 == item.Key.JHMPSPCID &&
                 n.VENDOR_ID == item.Key.VENDOR_ID &&
                 n.RECEIPT_STATUS_SC == ReceiptStatus.New);

                receiptEditDTO = new ReceiptEditDTO
                {
                    
                };
                delivery_request firstDeliveryRequest = item.Value.First();
                // For a new receipt the header is built from the group key and the first request's
                // buyer, vendor and project, with the default owner and EDI sync flag N.
                if (receipt == null)
                {
                    receiptEditDTO.OWNER_ID = defaultOwnerId;
                    receiptEditDTO.SKU_OWNER_ID = defaultOwnerId;
                    receiptEditDTO.RECEIPT_TYPE_SC = "PurSubmission";
                    receiptEditDTO.EXTERNAL_RECEIPT_ID = item.Key.SO_CONTRACT_ID;
                    receiptEditDTO.EXTERNAL_RECEIPT_ID2 = item.Key.JHMPSPCID;
                    receiptEditDTO.R_UDF3 = firstDeliveryRequest.PURCHASE_BY;
                    receiptEditDTO.VENDOR_ID = firstDeliveryRequest.VENDOR_ID;
                    receiptEditDTO.VENDOR_NAME = firstDeliveryRequest.VENDOR_NAME;
                    receiptEditDTO.R_UDF5 = firstDeliveryRequest.PROJECT_NAME;
                    receiptEditDTO.R_UDF9 = "供应商预约";
                    receiptEditDTO.R_UDF10 = "未同步";
                    receiptEditDTO.RECEIPT_STATUS_SC = ReceiptStatus.New.ToString();
                    receiptEditDTO.IS_EDI_SYNC_FLG = "N";
                }
                else
                {
                    // Mapping the found receipt into the DTO makes SaveReceipt extend that receipt
                    // with the new detail lines instead of creating another one.
                    WmsAutoMapper.Mapper.Map(receipt, receiptEditDTO);
                }

                BuildDetailEdit(receiptEditDTO, item.Value);
                models.Add(receiptEditDTO);

                // Any returned entry counts as failure; each entry is read as a list whose second
                // item is the message. The throw stops the loop, but groups committed earlier stay
                // audited and no result list is returned.
                List<object> parseMsg = service.SaveReceipt("", models, _unity, null, false, null, true);
                String errMsg = string.Empty;
                if (parseMsg != null && parseMsg.Count > 0)
                {
                    foreach (List<object> item2 in parseMsg)
                    {
                        errMsg += item2[1]?.ToString();
                    }
                    throw new BusinessException(errMsg);
                }

                // RECEIPT_ID is read back from the same DTO object handed to SaveReceipt, so each
                // request in the group is linked to the saved receipt.
                ReceiptEditDTO tempEditDto = models.First() as ReceiptEditDTO;

                item.Value.ForEach(n =>
                {
                    n.DELIVERY_REQUEST_STATUS = DeliveryRequestStatus.Audited;
                    n.AUDITED_BY = _loginUser.UserID;
                    n.AUDITED_DATE = DateTime.Now;
                    n.RECEIPT_ID = tempEditDto.RECEIPT_ID;
                    n.UPDATED_BY = _loginUser.UserID;
                    n.UPDATED_DATE = DateTime.Now;
                });
                // Commits once per group, so each receipt and its audited requests are saved
                // before the next group is processed.
                _unitofWork.Commit();
                // DATA_ID joins the SO contract and JHMPSPCID with a hyphen; the vendor part of
                // the key is not included.
                result.Add(new SyncResult { DATA_ID = $"{ item.Key.SO_CONTRACT_ID}-{item.Key.JHMPSPCID }", IS_OK = "Y" });
            }

            return result;
        }
        /// <summary>
        /// 生成入库明细
        /// </summary>
        private void BuildDetailEdit(ReceiptEditDTO editDto, List<delivery_request> requests)
        {
            // EXPECTED_QTY falls back to 0 when CURRENT_SEND_QTY is null; lot attributes 01 to 04
            // carry warehouse id and name, SO contract and JHMPSPCID.
            foreach (delivery_request item in requests)
            {
                editDto.ReceiptDetailList.Add(new ReceiptDetailEditDTO
                {
                    SKU_ID = item.SKU_ID,
                    EXPECTED_QTY = item.CURRENT_SEND_QTY.GetValueOrDefault(),
                    UOM_ID = item.INTERVAL_UOM,
                    EXTERNAL_RECEIPT_ID = item.SO_CONTRACT_ID,
                    LOT_ATTR01 = item.WH_ID,
                    LOT_ATTR02 = item.WH_NAME,
                    LOT_ATTR03 = item.SO_CONTRACT_ID,
                    LOT_ATTR04 = item.JHMPSPCID,
                    VENDOR_ID = item.VENDOR_ID,
                    VENDOR_NAME = item.VENDOR_NAME,
                    RD_UDF3 = item.CGHTZYID,
                    RD_UDF5 = item.CGHTQDID,
                    OWNER_ID = defaultOwnerId,
                    SKU_OWNER_ID = defaultOwnerId
                });
            }
        }

        //取同SO的采购入库请求
        private void SetReceipt()
        {
            // Only the SO contract and receipt type are filtered here; JHMPSPCID, vendor and New
            // status are matched in memory for each group during audit.
            var externalReceiptIds = _deliveryRequests.Select(n => n.SO_CONTRACT_ID).Distinct();
            List<int> noCanProcessReceiptStatus = new List<int> { CommonStatus.Cancelled, CommonStatus.Closed };

            _receipts = _repo.GetByQuery<v_receipt_list>(
                n => n.RECEIPT_TYPE_SC == "PurSubmission" &&
                externalReceiptIds.Contains(n.EXTERNAL_RECEIPT_ID) &&
                !noCanProcessReceiptStatus.Contains(n.RECEIPT_STATUS_SC)
            );
        }
        #endregion
        #region 驳回
        //取送货申请对应的可处理入库请求
        private void SetReceiptForRejected()
        {
            // Receipts are found by the RECEIPT_ID stamped on each request at audit; cancelled and
            // closed receipts are left out, so their groups only close the requests.
            var receciptIds = _deliveryRequests.Select(n => n.RECEIPT_ID).Distinct();
            List<int> noCanProcessReceiptStatus = new List<int> { CommonStatus.Cancelled, CommonStatus.Closed };

            _receipts = _repo.GetByQuery<v_receipt_list>(
                n => receciptIds.Contains(n.RECEIPT_ID) &&
                !noCanProcessReceiptStatus.Contains(n.RECEIPT_STATUS_SC)
            );
        }

        /// <summary>
        /// 批量驳回送货申请,关闭对应的入库请求
        /// </summary>
        /// <param name="ids">送货计划标识列表</param>
        /// <param name="rejectedReason">驳回原因</param>
        /// <returns>操作结果</returns>
        public List<SyncResult> RejectedDeliveryRequest(List<string> ids, string rejectedReason)
        {
            SetDeliveryRequest(ids);
            // Only Closed requests are refused, so both New and Audited requests can be rejected.
            if (_deliveryRequests.Any(n => n.DELIVERY_REQUEST_STATUS == DeliveryRequestStatus.Closed))
            {
                throw new BusinessException(C.R("关闭状态的送货申请明细不允许再次驳回"));
            }

            //获取当前状态可处理的入库订单数据
            //驳回时，得到可能的入库请求，拒绝入库
            SetReceiptForRejected();
            List<SyncResult> result = new List<SyncResult>();
            // Grouped by an anonymous type, so DATA_ID built from the key reads like "{ RECEIPT_ID
            // = … }" through the anonymous type's ToString.
            var dictReceiptRejected = _deliveryRequests.GroupBy(i => new { i.RECEIPT_ID })
                .ToDictionary(g => g.Key, g => g.ToList());

            v_receipt_list receipt;
            InboundInfoService service = _unity.Resolve<InboundInfoService>();
            String msg = string.Empty;

            //获取合同项，逐个修改对应的合同项
            _cghtqdids = _deliveryRequests.Select(n => n.CGHTQDID).Distinct().ToList();
            // _cghtqdids must be set just before this call; the per-group contract lookup below
            // reads _purchaseContracts.
            SetPurchaseContract();

            // Each receipt group runs in its own database transaction, so a failure rolls back
            // only that group.
            foreach (var item in dictReceiptRejected)
            {
                using IDbContextTransaction transactionObj = _unitofWork.DataContext.Database.BeginTransaction();
                try
                {
                    receipt = _receipts.FirstOrDefault(n => n.RECEIPT_ID == item.Key.RECEIPT_ID);
                    if (receipt != null)
                    {
                        // A receipt that has already received goods cannot be closed, so the whole
                        // group fails and its requests stay unchanged.
                        if (receipt.TOTAL_RECEIVED_QTY > 0)
                        {
                            throw new BusinessException(C.R($"入库订单{receipt.RECEIPT_ID},已收货"));
                        }
                        // CloseReceipt reports failure through a non-empty message, which is
                        // turned into an exception so the group rolls back.
                        msg = service.CloseReceipt(receipt.RECEIPT_ID);

                        if (!string.IsNullOrEmpty(msg))
                        {
                            throw new BusinessException(msg);
                        }
                    }
                    item.Value.ForEach(n =>
                    {
                        n.DELIVERY_REQUEST_STATUS = DeliveryRequestStatus.Closed;
                        n.REJECTED_REASON = rejectedReason;
                        n.UPDATED_BY = _loginUser.UserID;
                        n.UPDATED_DATE = DateTime.Now;
                    });


                    //修改合同项的预约数量
                    var currentCghtqdids =
                        item.Value.Select(n => n.CGHTQDID).Distinct().ToList();
                    List<purchase_contract> wmsPurchaseContractsList =
                        _purchaseContracts.Where(n => currentCghtqdids.Contains(n.CGHTQDID)).ToList();

                    decimal? currentInQty;
                    foreach (var item2 in wmsPurchaseContractsList)
                    {
                        _purchaseContract = item2;
                        // The group's quantities are summed per contract, and Sum skips nulls. For
                        // example, requests of 10 and 15 give 25, and 0 against 25 is the
                        // reduction applied to that contract.
                        currentInQty = item.Value.Where(n => n.CGHTQDID == item2.CGHTQDID).Sum(n => n.CURRENT_SEND_QTY);
                        _sendQty = CommonMethod.GetDecReduce(0, currentInQty);
                        ProcessPurchaseContract();
                    }
                    // SaveChanges through the unit of work must run inside the open transaction
                    // before the transaction itself commits.
                    _unitofWork.Commit();
                    transactionObj.Commit();
                    result.Add(new SyncResult { DATA_ID = $"{item.Key}", IS_OK = "Y" });
                }
                catch (Exception ex)
                {
                    try
                    {
                        // If the rollback itself fails, that exception is rethrown and ends the
                        // whole batch.
                        transactionObj.Rollback();
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                    // The change tracker is reset so the failed group's edits are not saved by the
                    // next group's commit: added entities are detached, and every other changed
                    // entry gets its original values back and is marked Unchanged.
                    foreach (var entry in _unitofWork.DataContext.ChangeTracker.Entries()
                        .Where(e => e.State != EntityState.Unchanged && e.State != EntityState.Detached).ToList())
                    {
                        if (entry.State == EntityState.Added)
                        {
                            entry.State = EntityState.Detached;
                        }
                        else
                        {
                            entry.CurrentValues.SetValues(entry.OriginalValues);
                            entry.State = EntityState.Unchanged;
                        }
                    }
                    result.Add(new SyncResult { DATA_ID = $"{item.Key}", IS_OK = "N", ERROR_MSG = ex.Message });
                }
            }
            return result;
        }
        #endregion

        #region 拣货
        /// <summary>
        /// 设置指定订单、SKU的拣货明细参数
        /// </summary>
        /// <param name="pickSearchDto">拣货明细</param>
        /// <param name="skuLot">批次属性DTO</param>
        /// <param name="pickQty">拣货数量</param>
        /// <param name="toLoc">拣货到目标库位</param>
        /// <param name="toLpnid">拣货到目标托盘</param>
        /// <param name="toCaseid">拣货到目标商品箱</param>
        /// <param name="packId">目标包装单位</param>
        /// <param name="uomId">目标重量单位</param>
        public void SetPickBySkuParam(ShippingPickDetailQueryDTO pickSearchDto,
            LotAttributeDTO skuLot,
            decimal pickQty,
            string toLoc,
            string toLpnid = null,
            string toCaseid = null,
            string packId = null,
            string uomId = null)
        {
            // Values are kept in fields for the later picking steps; pickSearchDto must be
            // non-null because the order and SKU ids are read from it.
            _pickSearchDto = pickSearchDto;
            _skuLot = skuLot;
            _pickQty = pickQty;
            _toLpnid = toLpnid;
            _toCaseid = toCaseid;
            _toLoc = toLoc;
            _packId = packId;
            _uomId = uomId;
            _orderId = _pickSearchDto.SHIPPING_ORDER_ID;
            _skuId = _pickSearchDto.SKU_ID;
        }
        //获取拣货目标装车暂存货位
        private void SetToLoc()
        {
            //获取车间暂存区货位
            if (_repo.GetByID<shipping_udf>(_orderId) != null && !string.IsNullOrEmpty(_order.shipping_udf.SO_UDF2))
            {
                // Existence is checked by loading shipping_udf by _orderId, but the location is
                // read from _order, so _order must already be loaded for this order.
                _toLoc = _order.shipping_udf.SO_UDF2;
            }
            else
            {
                // Without a workshop staging location, _toLoc holds this fixed text instead of a
                // real location code.
                _toLoc = "无车间暂存货位";
            }
        }
        #endregion
    }
}
