/*
 * Carries out shipping-container operations for the base-info service: rolling back a closed
 * container's status, moving details from one container to another, and picking SKUs into a
 * container for a batch. Each operation creates ShippingContainerService instances from the shared
 * unity container, loads a container with SetData, and makes its changes inside a database
 * transaction. ExcCCloseCancel locks and handles each id on its own and returns a SyncResult for
 * each one instead of throwing. ShippingContainerMove checks the target barcode against the source
 * owner's barcode rule before its transaction opens, and it rolls back and rethrows on any
 * failure. ShippingContainerPickForBatch commits first and then refreshes wave status on a
 * background task.
 */
using SCM.WMS7.DTO;
using AutoMapper;
using Quantum.Extensions;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.App;
using Quantum.FrameWorkCore.EFEx.B;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.Contract.ConvertValue.ConfigDTO;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx.B.PS;
using Quantum.FrameWorkCore.EFEx.PS;
using System.Linq.Expressions;
using System.Data;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Inventory;
using SCM.WMS7.Service.Mobile;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Work;
using SCM.WMS7.DTO.View;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using System.Text.RegularExpressions;
using SCM.WMS7.Model;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using System.Threading;
using Quantum.FrameWorkCore.TransactionEx.B;
using FunctionStatusProxyService;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {

        #region C_箱处理

        /// <summary>
        /// 结案未审核非生成单状态回退
        /// </summary>
        /// <param name="shippingContainerIds"></param>
        public List<SyncResult> ExcCCloseCancel(List<string> shippingContainerIds)
        {
            // Results are added in input order. When the work for one id fails inside the try,
            // that id gets an "N" result and the loop goes on to the next id.
            List<SyncResult> resultdto = new List<SyncResult>();
            ShippingContainerService shippingContainerService = new ShippingContainerService(unity);
            IShippingOperationService IShippingOperationService = unity.Resolve<IShippingOperationService>();
            foreach (string item in shippingContainerIds)
            {
                // Each container id is locked under the ShippingContainerPick business type with
                // NoWait. The using block releases the lock at the end of each iteration, after
                // the commit or the rollback. Lock and SetData run outside the try, so an
                // exception from either one leaves the method instead of becoming an "N" result.
                using (QuantumLockManagerProxy qlm = QuantumLockManagerProxy.GetQuantumLockManager(LockBizType.ShippingContainerPick.ToString(), item, null, QuantumLockManagerProxy.LockCondition.NoWait, null, null, null))
                {
                    // The warehouse id is set on the lock manager before Lock is called.
                    qlm.SetWhId(CommonMethod.GetWhGid(unity));
                    qlm.Lock();
                    shippingContainerService.SetData(item, null, null, null, null, null, null);
                    using (IDbContextTransaction dbct = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
                    {
                        try
                        {
                            shippingContainerService.ExcCCloseCancelSer();
                            resultdto.Add(new SyncResult
                            {
                                DATA_ID = item,
                                IS_OK = "Y",
                                ERROR_MSG = ""
                            });

                            // The operation log entry is written inside the same transaction as
                            // the status rollback. If the transaction rolls back, the log entry
                            // goes with it.
                            IShippingOperationService.AddOperationInfoNew(new List<string>() { item }, string.Empty, "WebApiService_000229", string.Empty, "WebApiService_000230", LogBizType.SHIPPING_CONTAINER.ToString(), CommonMethod.GetWhGid(unity));
                            IShippingOperationService.InsertOperation(null);

                            // The unit of work is committed first and the database transaction
                            // second. The catch reverses both, in the same order.
                            _unitofWork.Commit();
                            dbct.Commit();
                        }
                        catch (Exception exc)
                        {
                            // The unit of work is reset together with the rollback. The SyncResult
                            // carries only the exception message.
                            _unitofWork.Reset();
                            dbct.Rollback();
                            resultdto.Add(new SyncResult
                            {
                                DATA_ID = item,
                                IS_OK = "N",
                                ERROR_MSG = exc.Message
                            });
                        }
                    }

                }

            }
            return resultdto;

        }
        #endregion

        #region C_箱移动

        /// <summary>
        /// Reads the detail rows of one container filtered by SKU, through a new service instance
        /// and without a transaction.
        /// </summary>
        public List<ShippingContainerDetailQueryDTO> GetShippingContainerDetails(string shippingContainerId, string skuId)
        {
            ShippingContainerService shippingContainerService = new ShippingContainerService(unity);
            return shippingContainerService.GetDetailsBySku(shippingContainerId, skuId);
        }

        /// <summary>
        /// Moves details from the source container to the target. Pick ids are used if any are
        /// given, then the listed SKUs, and otherwise every detail. For example, with pickIds null
        /// and skus empty, isMoveAllSKU becomes true, DeleteAllDetails runs, and the source is
        /// closed afterwards. The target is created if it does not exist, binding types must agree,
        /// and any exception rolls back the whole move.
        /// </summary>
        public void ShippingContainerMove(string fromShippingContainerId, string toShippingContainerId, List<ShippingContainerMoveSkuDTO> skus, List<string> pickIds, string shippingContainerType)
        {
            bool isMoveAllSKU = false;

            // The same id on both sides is rejected before anything is loaded.
            if (fromShippingContainerId == toShippingContainerId)
            {
                throw new BusinessException(C.R("WebApiService_000231"));
            }
            // isMoveAllSKU is true only when neither pick ids nor SKUs are supplied, so pick ids
            // always take precedence.
            if (!(pickIds != null && pickIds.Count > 0))
            {
                if (skus == null || skus.Count == 0)
                {
                    isMoveAllSKU = true;
                }
            }

            ShippingContainerService fromShippingContainerService = new ShippingContainerService(unity);
            ShippingContainerService toShippingContainerService = new ShippingContainerService(unity);
            fromShippingContainerService.SetData(fromShippingContainerId);
            ////进行箱移动操作时忽略带***和###的校验信息
            fromShippingContainerService.SetIsMove(true);
            toShippingContainerService.SetData(toShippingContainerId);

            //检查箱(根据箱条码货主ID校对条码规则是否一致)
            CheckCustomer(fromShippingContainerService.Order, toShippingContainerId);

            // Everything from deleting the source details to writing the logs shares this one
            // transaction. A business exception raised late, such as a binding-type conflict,
            // therefore also undoes the detail moves.
            using (var dbct = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    List<ShippingContainerDetailEditDTO> details = null;
                    if (pickIds != null && pickIds.Count > 0)
                    {
                        // The delete calls return the removed details, and these same objects are
                        // re-added to the target below.
                        details = fromShippingContainerService.DeleteDetailsByPickIds(pickIds);
                    }
                    else
                    {
                        details = isMoveAllSKU ? fromShippingContainerService.DeleteAllDetails() : fromShippingContainerService.DeleteDetailsBySku(skus);
                    }

                    // Each moved detail is stamped with the source container's id and type before
                    // it is attached to the target.
                    foreach (var detail in details)
                    {
                        detail.SHIPPING_FROM_CONTAINER_ID = fromShippingContainerService.Order.SHIPPING_CONTAINER_ID;
                        detail.SHIPPING_FROM_CONTAINER_TYPE = fromShippingContainerService.Order.SHIPPING_CONTAINER_TYPE;
                    }

                    // A missing target is created with the source's customer, binding type and
                    // shipping order, in RFPick mode. Its type is the given shippingContainerType,
                    // or "" when that is null or empty.
                    if (!toShippingContainerService.IsExist)
                    {
                        ShippingContainerEditDTO dto = new ShippingContainerEditDTO();
                        dto.CUSTOMER_ID = fromShippingContainerService.Order.CUSTOMER_ID;
                        dto.CUSTOMER_NAME = fromShippingContainerService.Order.CUSTOMER_NAME;
                        dto.CONTAINER_CREATION_MODE = ShippingContainerCreateMode.RFPick;
                        dto.SHIPPING_CONTAINER_ID = toShippingContainerId;
                        dto.CONTAINER_BINDING_TYPE = fromShippingContainerService.Order.CONTAINER_BINDING_TYPE;
                        dto.SHIPPING_ORDER_ID = fromShippingContainerService.Order.SHIPPING_ORDER_ID;
                        dto.SHIPPING_CONTAINER_TYPE = string.IsNullOrEmpty(shippingContainerType) ? "" : shippingContainerType;
                        toShippingContainerService.Create(dto);
                    }
                    else if (!string.IsNullOrEmpty(shippingContainerType))
                    {
                        // An existing target has its type changed only when a non-empty type is
                        // passed.
                        toShippingContainerService.Order.SHIPPING_CONTAINER_TYPE = shippingContainerType;
                        toShippingContainerService.Commit();
                    }
                    if (!string.IsNullOrEmpty(fromShippingContainerService.Order.SHIPPING_ORDER_ID))
                    {
                        // When the source belongs to a shipping order, the target is told to check
                        // that the order matches while UpdateDetails runs.
                        toShippingContainerService.IsCheckShippingOrderMatch = true;
                    }

                    toShippingContainerService.UpdateDetails(details);

                    // The source is closed when everything was requested, or when the deletions
                    // left it with no details. For example, moving the only two SKUs by name
                    // empties Details, so the source is closed.
                    bool isClose = isMoveAllSKU || fromShippingContainerService.Details.Count == 0;
                    fromShippingContainerService.Order.SCONTAINER_UDF1 = C.R("WebApiService_000232");    //箱移动状态标志，***已移出，###已移入
                    // The existing SCONTAINER_UDF2, a comma separator, 500 and the target id are
                    // passed to ConcatStr, and the result is stored back.
                    fromShippingContainerService.Order.SCONTAINER_UDF2 = CommonMethod.ConcatStr(fromShippingContainerService.Order.SCONTAINER_UDF2, ',', 500, true, toShippingContainerService.Order.SHIPPING_CONTAINER_ID);

                    if (isClose)
                    {
                        // Close runs before MoveContainerTypes, so container types are carried
                        // over only when the source is closed.
                        fromShippingContainerService.Close();
                        //关闭来源装的时候如果有额外类型则迁移到to箱中
                        MoveContainerTypes(fromShippingContainerService.Order, toShippingContainerService.Order);
                    }
                    else
                    {
                        fromShippingContainerService.Commit();
                    }

                    var userInfo = UserContext.GetLoginUser();
                    var shipping_order_ids = details.Select(r => r.SHIPPING_ORDER_ID).Distinct();
                    // Collects the distinct non-empty binding types of the shipping orders behind
                    // the moved details. More than one distinct value is an error. Exactly one is
                    // then applied to, or checked against, the target.
                    var CONTAINER_BINDING_TYPE = unity.Resolve<CrudRepository<shipping_order>>().GetByQuery(r => shipping_order_ids.Contains(r.SHIPPING_ORDER_ID), true).Where(q => !string.IsNullOrEmpty(q.CONTAINER_BINDING_TYPE)).Select(r => r.CONTAINER_BINDING_TYPE).Distinct();
                    if (CONTAINER_BINDING_TYPE.Count() > 1)
                    {
                        throw new BusinessException(C.R("WebApiService_000233") + ":" + string.Join(",", CONTAINER_BINDING_TYPE));
                    }
                    if (CONTAINER_BINDING_TYPE.Count() > 0)
                    {
                        var binding_type = CONTAINER_BINDING_TYPE.FirstOrDefault();
                        // A target with no binding type takes the orders' type and has its update
                        // fields stamped. A target with a different type causes an error. A target
                        // with the same type is left unchanged.
                        if (!string.IsNullOrWhiteSpace(toShippingContainerId))
                        {
                            var crudRepository_shipping_container = unity.Resolve<CrudRepository<shipping_container>>();
                            var toshipping_container = crudRepository_shipping_container.Get(r => r.SHIPPING_CONTAINER_ID == toShippingContainerId, false);
                            if (toshipping_container != null)
                            {
                                if (string.IsNullOrWhiteSpace(toshipping_container.CONTAINER_BINDING_TYPE))
                                {
                                    toshipping_container.UPDATED_DATE = DateTime.Now;
                                    toshipping_container.UPDATED_BY = userInfo.UserID;
                                    toshipping_container.CONTAINER_BINDING_TYPE = binding_type;
                                    crudRepository_shipping_container.Update(toshipping_container);
                                }
                                else if (toshipping_container.CONTAINER_BINDING_TYPE != binding_type)
                                {
                                    throw new BusinessException(C.R(C.R("WebApiService_000234") + binding_type + "，" + C.R("WebApiService_000235") + toshipping_container.CONTAINER_BINDING_TYPE + C.R("WebApiService_000236")));
                                }
                            }
                        }
                    }
                    IShippingOperationService IShippingOperationService = unity.Resolve<IShippingOperationService>();
                    // Both the source and the target get a log entry with the same resource keys,
                    // and both entries are inserted before the commit.
                    IShippingOperationService.AddOperationInfoNew(new List<string>() { fromShippingContainerId }, string.Empty, "WebApiService_000229", string.Empty, "WebApiService_000237", LogBizType.SHIPPING_CONTAINER.ToString(), CommonMethod.GetWhGid(unity));
                    IShippingOperationService.AddOperationInfoNew(new List<string>() { toShippingContainerId }, string.Empty, "WebApiService_000229", string.Empty, "WebApiService_000237", LogBizType.SHIPPING_CONTAINER.ToString(), CommonMethod.GetWhGid(unity));
                    IShippingOperationService.InsertOperation(null);

                    dbct.Commit();
                }
                catch (Exception exception)
                {
                    // The rollback undoes every step above, including a target container created
                    // in this call, and then the exception is rethrown to the caller.
                    dbct.Rollback();
                    throw exception;
                }
            }

        }

        /// <summary>
        /// Copies the extra container-type rows of a closed source container onto the target. It
        /// does this only for one tenant id and returns at once for every other tenant.
        /// </summary>
        private void MoveContainerTypes(shipping_container fromContainer, shipping_container toContainer)
        {
            var ttid = UserContext.GetLoginUser().TTID;
            // This applies only to tenant "Tbrarito". For every other tenant it returns without
            // changes.
            if (ttid != "Tbrarito")
            {
                return;
            }
            // The active ContainersType code rows serve two purposes. They give the codes that are
            // never carried over (SCD_UDF4 "ZJ") and mark the general types (SCD_UDF4 "RQ").
            var crudRep = unity.Resolve<CrudRepositoryBase>();

            //通用类型码值：【ContainersType】（ 正常、托、盘、笼车、周转箱均为20RE类型，且为通用仓储类型（不可编辑、不可移动、 自由后续混用）
            var listSysCodeDetail = crudRep.GetByQuery<sys_code_detail>(x => x.SYS_CODE_TYPE == "ContainersType" && x.IS_ACTIVE.Equals("Y"));
            //需要丢弃的货柜类型
            var notMoveTypeCodes = listSysCodeDetail.Where(x => x.SCD_UDF4 == "ZJ").Select(x => x.SYS_CODE).ToList();

            //通用货柜类型，都丢弃
            if (listSysCodeDetail.Exists(x => x.SYS_CODE == fromContainer.SHIPPING_CONTAINER_TYPE && x.SCD_UDF4 == "RQ")
                && listSysCodeDetail.Exists(x => x.SYS_CODE == toContainer.SHIPPING_CONTAINER_TYPE && x.SCD_UDF4 == "RQ")
            )
            {
                // When both the source and the target container types are "RQ" codes, the source's
                // own type is also left behind. For example, moving from an RQ type to another RQ
                // type adds the source type to notMoveTypeCodes.
                notMoveTypeCodes.Add(fromContainer.SHIPPING_CONTAINER_TYPE);
            }
            // Loads the source's type rows, minus the excluded codes.
            var listType = crudRep.GetByQuery<shipping_container_type>(x => x.SHIPPING_CONTAINER_ID == fromContainer.SHIPPING_CONTAINER_ID && !notMoveTypeCodes.Contains(x.CONTAINER_SYS_CODE));
            foreach (var type in listType)
            {
                // Each row is pointed at the target container, and its creation and update fields
                // are cleared before AutoFillModelData is called on it.
                type.SHIPPING_CONTAINER_ID = toContainer.SHIPPING_CONTAINER_ID;
                type.CREATED_BY = null;
                type.CREATED_DATE = null;
                type.UPDATED_BY = null;
                type.UPDATED_DATE = null;
                this.AutoFillModelData(type);
            }
            // The modified rows are passed to BatchInsert and then committed on the unit of work.
            // Nothing in this method removes rows from the source container.
            crudRep.BatchInsert<shipping_container_type>(listType.ToArray());
            _unitofWork.Commit();
        }

        /// <summary>
        /// Finds the owner from a detail row of the source container, and errors when the owner id
        /// is empty or no owner row exists. It then loads the owner's active barcode rule details
        /// for the SHIPPING_CONTAINER_ID field. With none, the check is skipped. With more than
        /// one, it raises an error. With exactly one, it validates the target id against the source
        /// customer.
        /// </summary>
        private void CheckCustomer(shipping_container shippingContainer, string toShippingContainerId)
        {
            var shippingContainerId = shippingContainer.SHIPPING_CONTAINER_ID;
            var CustomerId = shippingContainer.CUSTOMER_ID;
            var crudRepository = unity.Resolve<CrudRepositoryBase>();
            var ownerId = crudRepository.Get<shipping_container_detail>(n => n.SHIPPING_CONTAINER_ID == shippingContainerId).OWNER_ID;
            if (string.IsNullOrEmpty(ownerId))
                throw new BusinessException(C.R("WebApiService_000238"));
            var ownerModel = crudRepository.GetByID<owner>(ownerId);
            if (ownerModel == null)
                throw new BusinessException(string.Format(C.R("BaseInfoService_000106"), ownerId));
            List<barcode_rule_detail> ruleDetailList = crudRepository.GetByQuery<barcode_rule_detail>(n => n.BARCODE_RULE_ID == ownerModel.BARCODE_RULE_ID && n.IS_ACTIVE == "Y" && n.BARCODE_FIELD == "SHIPPING_CONTAINER_ID");
            //如果没有条码规则就忽略这个检查
            if (ruleDetailList != null && ruleDetailList.Count > 0)
            {
                if (ruleDetailList.Count > 1)
                {
                    throw new BusinessException(string.Format(C.R("WebApiService_000239") + "!", ownerId, ownerModel.BARCODE_RULE_ID));
                }
                else
                {
                    barcode_rule_detail barcodeRuleDetail = ruleDetailList.FirstOrDefault();
                    CheckBarcodeRule(barcodeRuleDetail, toShippingContainerId, CustomerId);
                }
            }
        }

        /// <summary>
        /// Applies the barcode rule to the target container id one check at a time, and the first
        /// check that fails throws. The order is customer match, then length, then fixed character,
        /// then barcode type.
        /// </summary>
        private void CheckBarcodeRule(barcode_rule_detail barcodeRuleDetail, string shippingContainerId, string customerID)
        {
            //是否匹配
            if (barcodeRuleDetail.IS_MATCH_CUSTOMER_ID == "Y" && (!shippingContainerId.StartsWith(customerID)) && (!shippingContainerId.EndsWith(customerID)))
            {
                throw new BusinessException(C.R("WebApiService_000240"));
            }

            //固定长度
            if (barcodeRuleDetail.FIXED_LENGTH > 0)
            {
                // A positive FIXED_LENGTH replaces the min and max checks. For example, with
                // FIXED_LENGTH 10, a 9-character id fails whatever MIN_LENGTH is. When
                // FIXED_LENGTH is 0, MIN_LENGTH and MAX_LENGTH are each enforced only if they are
                // positive.
                if (shippingContainerId.Length != barcodeRuleDetail.FIXED_LENGTH)
                {
                    throw new BusinessException(C.R("WebApiService_000241"));
                }
            }
            else
            {
                //最少长度
                if (barcodeRuleDetail.MIN_LENGTH > 0 && shippingContainerId.Length < barcodeRuleDetail.MIN_LENGTH)
                {
                    throw new BusinessException(C.R("WebApiService_000242"));
                }
                //最大长度
                if (barcodeRuleDetail.MAX_LENGTH > 0 && shippingContainerId.Length > barcodeRuleDetail.MAX_LENGTH)
                {
                    throw new BusinessException(C.R("WebApiService_000243"));
                }
            }
            //固定字符
            if (!string.IsNullOrEmpty(barcodeRuleDetail.FIXED_CHAR) && shippingContainerId.IndexOf(barcodeRuleDetail.FIXED_CHAR) == -1)
            {
                throw new BusinessException(C.R("WebApiService_000244"));
            }

            // An unrecognised BARCODE_TYPE leaves exp empty. An empty Regex matches any string, so
            // such types pass this check.
            if (!string.IsNullOrEmpty(barcodeRuleDetail.BARCODE_TYPE))
            {
                string exp = string.Empty;
                switch (barcodeRuleDetail.BARCODE_TYPE)
                {
                    case "Digit"://纯数字
                        exp = @"^[0-9]+$";
                        break;
                    case "Char"://纯字母
                        exp = @"^[A-Za-z]+$";
                        break;
                    case "CharAfterDigit"://前数字后字母(不能全为数字)
                        // Requires a letter first, at least one digit somewhere, and only letters
                        // or digits. "A12" matches and "ABC" fails.
                        exp = @"^(?=.*[0-9]+)^[a-zA-Z][0-9A-Za-z]*$";
                        break;
                    case "DigitAfterChar"://前字母后数字(不能全为字母)
                        // Requires a digit first, at least one letter somewhere, and only letters
                        // or digits. "1AB" matches and "123" fails.
                        exp = @"^(?=.*[a-zA-Z]+)^[0-9][0-9A-Za-z]*$";
                        break;
                    case "Mixed"://混合
                        // Accepts letters and digits as long as the id is neither all digits nor
                        // all letters. "AB12" matches and "1234" fails.
                        exp = @"^(?![0-9]+$)(?![a-zA-Z]+$)[0-9A-Za-z]*$";
                        break;
                }
                Regex reg = new Regex(exp);
                if (!reg.IsMatch(shippingContainerId))
                {
                    throw new BusinessException(C.R("WebApiService_000245"));
                }
            }
        }

        #endregion

        #region E_分箱/更新散拣货箱、播种更新箱号
        /// <summary>
        /// Picks each requested SKU into the container in one transaction, and collects the waves
        /// of the shipping orders each pick used. After the commit, it starts a task that updates
        /// the status of those waves. The onlyAttach and isMerge flags are set on the service
        /// before the loop, so they apply to every SKU.
        /// </summary>
        public void ShippingContainerPickForBatch(string customerId, string waveId, string shippingContainerId, List<ShippingContainerPickSkuDTO> pickSkus, bool onlyAttach, bool isMerge = false, bool isSplitSurplusPickDetail = false, Action<shipping_pick_detail> splitPickDetailPostAction = null, string capsCaseNo = null, string capsCaseType = null)
        {
            var ShippingContainerService = new ShippingContainerService(unity);
            if (!string.IsNullOrEmpty(waveId))
            {
                // When a wave is given, the shipping order ids in that wave are passed to the
                // service before any pick runs.
                var pickShippingOrderIds = unity.Resolve<IShippingWaveService>().GetDetails(waveId).Select(n => n.SHIPPING_ORDER_ID).ToList();
                ShippingContainerService.SetPickShippingOrderIds(pickShippingOrderIds);
            }
            if (onlyAttach)
            {
                ShippingContainerService.OnlyAttachContainer();
            }
            if (isMerge)
            {
                ShippingContainerService.MergeDetail(isMerge);
            }
            // The transaction uses ReadCommitted and is disposed in the finally block whatever the
            // outcome.
            var trans = unity.Resolve<UnitOfWork<scmwmsContext>>().DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted);
            try
            {
                List<string> waveids = new List<string>();
                foreach (var pickSku in pickSkus)
                {
                    // The container data is set again before every SKU, not just once before the
                    // loop.
                    ShippingContainerService.SetData(shippingContainerId, customerId, null, capsCaseType, capsCaseNo);
                    ShippingContainerService.Pick(pickSku, isSplitSurplusPickDetail, splitPickDetailPostAction);
                    // Collects wave ids from the orders this pick used. waveids is a plain list,
                    // so a wave touched by several SKUs appears more than once and is updated once
                    // for each appearance.
                    var IsnotWave = ShippingContainerService.PickUsedShippingOrders.Where(n => !string.IsNullOrEmpty(n.WAVE_ID)).GroupBy(n => n.WAVE_ID);
                    if (IsnotWave.Any())
                    {
                        waveids.AddRange(IsnotWave.Select(s => s.Key).ToList());
                    }
                    
                }
                // The task is created only after the commit, so a rollback never starts wave
                // updates.
                trans.Commit();

                // The task context is captured on the calling thread and applied inside the task
                // with SetTaskContext.
                TaskContext task = new TaskContext();
                var whConfigQueryDTO  = unity.Resolve<RoleManage.DTO.WHConfigQueryDTO>();
                var t = new ScopedTask(() =>
                {
                
                    task.SetTaskContext();

                    // The task resolves OutboundCommonMethod from a child container built from
                    // WHConfigQueryDTO, not from this service's unity.
                    using (var childWorkContext = UnityTool.GetCreateChildContainer(ref whConfigQueryDTO))
                    {
                        var workContext = childWorkContext.WorkContext as IWmsWorkContext;
                        OutboundCommonMethod outBoundCommonMethod = workContext.Resolve<OutboundCommonMethod>();
                        try
                        {
                            // Exceptions raised while updating waves are caught inside the task
                            // and never reach the caller, whose picks are already committed.
                            foreach (var item in waveids)
                            {
                                outBoundCommonMethod.UpdateWaveStatus(null, item,null,workContext,true);
                            }                            
                        }
                        catch(Exception)
                        {
                            
                        }
                    }
                });
                // The task is started and not awaited, so the method can return before the wave
                // updates finish.
                t.Start();
            }
            catch (Exception ex)
            {
                // Any failure before the commit rolls back every pick in the batch and is
                // rethrown.
                trans.Rollback();
                throw ex;
            }
            finally
            {
                if (trans != null)
                    trans.Dispose();
            }

        }
        #endregion
    }
}
