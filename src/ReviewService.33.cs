/*
 * Undoes outbound review for shipping packages and sets a disease type on orders. CancleReview
 * handles one package and resolves its own collaborators from the container. It removes the
 * packing records, returns every line of the order to Picked and logs the operation. It then
 * cancels serials for the package's cartons, may post a cancel-review event, and commits.
 * CancelReview does the same for a list of packages and reports failure in a result object instead
 * of throwing. DiseaseUp writes a type code onto one order or onto every order of a wave, each
 * method inside a database transaction that is rolled back on error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Linq.Expressions;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.Message;
using Quantum.Framework.Infrastructure;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor.Serial;
using SCM.WMS7.Service.Common.Processor.DataSet;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using SCM.Message.DTO.WMSDTO;

namespace SCM.WMS7.Service
{
    public partial class ReviewService : BaseService, IReviewService
    {
        /// <summary>
        /// 取消复核
        /// </summary>
        /// <param name="packId"></param>
        /// <param name="shippingOrderId"></param>
        public void CancleReview(string packId, string shippingOrderId = null)
        {
            // All collaborators are resolved here rather than taken from class fields. _unitOfWork
            // supplies the database transaction and the raw delete commands, while _unitOfWork2 is
            // the unit committed just before that transaction.
            var unity = UnityTool.GetUnityContainer();
            var _unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var _unitOfWork2 = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            var _repoShippingPacking = unity.Resolve<CrudRepository<shipping_packing>>();
            var _repoShippingOrderDetail = unity.Resolve<CrudRepository<shipping_order_detail>>();
            var _repoShippingPackingDetail = unity.Resolve<CrudRepository<shipping_packing_detail>>();
            var _repoShippingPackingDetailList = unity.Resolve<CrudRepository<shipping_packing_detail_list>>();



            var outboundService = unity.Resolve<OutboundFunction>();
            var _commonMethod = unity.Resolve<OutboundCommonMethod>();
            var messageTool = unity.Resolve<MessageTool>();
            SerialServiceNew _SerailServiceNew = unity.Resolve<SerialServiceNew>();
            CrudRepositoryBase repo = unity.Resolve<CrudRepositoryBase>();

            var shippingPacking = _repoShippingPacking.GetByID(packId);
            // In review mode 21 the caller must name the shipping order, and an empty one raises a
            // business error. In every other mode the order ID is taken from the package record,
            // replacing any value passed in.
            if (shippingPacking != null && shippingPacking.PACKING_REVIEW_MODE == PackingReviewMode._21.Ordinal())
            {
                if (string.IsNullOrEmpty(shippingOrderId))
                {
                    throw new BusinessException(string.Format(C.R("Outbound_001091"), C.R("SHIPPING_PACKING_ID"), packId, PackingReviewMode._21.GetDescription()));
                }
            }
            else
            {
                shippingOrderId = shippingPacking.SHIPPING_ORDER_ID;
            }
            // Carton numbers are read now, before the detail rows are deleted inside the
            // transaction, because serial cancellation and the event message both need them
            // afterwards.
            var cartonNos = repo.GetQueryableByQuery<shipping_packing_detail>(a => a.SHIPPING_PACKING_ID == packId, false).Select(s => s.CARTON_NO).ToList();

            var pickUserInfo = UserContext.GetLoginUser();
            // The status check runs before the transaction starts, so an order that may not be
            // un-reviewed throws before anything is changed.
            outboundService.CheckShippingOrderStatus(unity, shippingOrderId, OrderOptionStep.Review);
            var userSessionID = UserContext.GetUserSessionID();
            var shippingOrderDetailDB = _repoShippingOrderDetail.GetByQuery(q => q.SHIPPING_ORDER_ID == shippingOrderId).ToList();
            var transaction = _unitOfWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted);
            try
            {
                // Packages not in mode 11 are cancelled through ShippingPackingServiceNew, which
                // must be initialised with the package ID before CancelPacking is called.
                if (shippingPacking.PACKING_REVIEW_MODE != PackingReviewMode._11.Ordinal())
                {
                    var serviceNew = unity.Resolve<ShippingPackingServiceNew>();
                    serviceNew.Init(packId);
                    serviceNew.CancelPacking(shippingOrderId);
                }
                else
                {
                    // Mode 11 packages are removed with direct deletes, ordered child to parent:
                    // list rows, then detail rows, then the package header.
                    CommonMethod.ExecuteDeleteSqlCommand(_unitOfWork, "SHIPPING_PACKING_DETAIL_LIST", "SHIPPING_PACKING_ID", packId);
                    CommonMethod.ExecuteDeleteSqlCommand(_unitOfWork, "SHIPPING_PACKING_DETAIL", "SHIPPING_PACKING_ID", packId);
                    CommonMethod.ExecuteDeleteSqlCommand(_unitOfWork, "SHIPPING_PACKING", "SHIPPING_PACKING_ID", packId);
                }
                foreach (var item in shippingOrderDetailDB)
                {
                    // Every line of the order goes back to Picked, not
                    // only the lines that were in this package.
                    UpdatePickDetialStatusAsync(item.SHIPPING_ORDER_ID, string.Empty, 0, pickUserInfo, userSessionID, unity, OrderStatus.Picked, null, item.LINE_ID, false);
                }
                // Records the cancel-review operation against the order using the two resource
                // keys passed here.
                _commonMethod.ShippingOrderOperationNew(shippingOrderId, string.Empty, "Outbound_000112", string.Empty, "OutboundInfoService_000381", unity);
                // Uses the carton numbers captured before the deletes to release the serials tied
                // to this review.
                _SerailServiceNew.CancelReveiw(shippingOrderId, cartonNos);
                messageTool.RegisterStandardPostEventCode(StandardPostEventCode.ORDER_CANCEL_REVIEW);
                // The event DTO is built and saved only when registering the event above switched
                // event logging on.
                if (messageTool.IsRegisterPostStandardEventLog)
                {
                    var requestDto = new CancelReviewMessageDTO();
                    requestDto.SHIPPING_ORDER_ID = shippingOrderId;
                    requestDto.SHIPPING_PACKING_ID = packId;
                    requestDto.CARTON_NOS = cartonNos;
                    requestDto.whgid = CommonMethod.GetWhGid(_unity);
                    requestDto.WH_ID = CommonMethod.GetWhGid(_unity);
                    requestDto.OWNER_ID = shippingOrderDetailDB.First().OWNER_ID;
                    messageTool.SaveStandardPostEventLog(requestDto, shippingOrderId);
                }
                ShippingOrderAutoFillModelData(new List<string>() { shippingOrderId });
                // _unitOfWork2 is committed before the database transaction, and SendMessage runs
                // only after both commits succeed, so no message goes out for rolled-back work.
                _unitOfWork2.Commit();
                transaction.Commit();
                SendMessage(unity);
            }
            catch (Exception ex)
            {
                // The transaction is rolled back and the exception rethrown to the caller.
                transaction.Rollback();
                throw ex;
            }
            finally
            {
                transaction.Dispose();
            }
        }
        /// <summary>
        /// 手动取消复核
        /// </summary>
        /// <param name="packIds"></param>
        /// <returns></returns>
        public WebApiResult CancelReview(List<string> packIds)
        {
            
			// This batch variant uses the class-level _unity, _repo and _unitOfWork instead of
			// resolving new ones.
			var outboundService = _unity.Resolve<OutboundFunction>();
            var _commonMethod = _unity.Resolve<OutboundCommonMethod>();

            // Package IDs with no matching record are skipped without error. Several packages of
            // one order repeat its ID, so packages P1 and P2 of order A give [A, A].
            var shippingPackings = _repo.GetByQuery<shipping_packing>(q => packIds.Contains(q.SHIPPING_PACKING_ID));
            var orderIds = shippingPackings.Select(s => s.SHIPPING_ORDER_ID).ToList();
            var shippingOrderDetailDB = _repo.GetByQuery<shipping_order_detail>(q => orderIds.Contains(q.SHIPPING_ORDER_ID));

            var pickUserInfo = UserContext.GetLoginUser();
            var userSessionID = UserContext.GetUserSessionID();
            var transaction = _unitOfWork.DataContext.Database.BeginTransaction();
            try
            {
                foreach (var shippingPacking in shippingPackings)
                {
                    // The status is checked per package inside the transaction. One failing order
                    // aborts the whole batch and rolls back deletions already made for earlier
                    // packages.
                    outboundService.CheckShippingOrderStatus(_unity, shippingPacking.SHIPPING_ORDER_ID, OrderOptionStep.Review);
                    CommonMethod.ExecuteDeleteSqlCommand(_unitOfWork, "SHIPPING_PACKING_DETAIL_LIST", "SHIPPING_PACKING_ID", shippingPacking.SHIPPING_PACKING_ID);
                    CommonMethod.ExecuteDeleteSqlCommand(_unitOfWork, "SHIPPING_PACKING_DETAIL", "SHIPPING_PACKING_ID", shippingPacking.SHIPPING_PACKING_ID);
                    CommonMethod.ExecuteDeleteSqlCommand(_unitOfWork, "SHIPPING_PACKING", "SHIPPING_PACKING_ID", shippingPacking.SHIPPING_PACKING_ID);
                    // When two packages share an order, its lines are reset to Picked once per
                    // package.
                    foreach (var item in shippingOrderDetailDB.Where(w => w.SHIPPING_ORDER_ID == shippingPacking.SHIPPING_ORDER_ID))
                    {
                        UpdatePickDetialStatusAsync(item.SHIPPING_ORDER_ID, string.Empty, 0, pickUserInfo, userSessionID, _unity, OrderStatus.Picked, null, item.LINE_ID, false);
                    }

                }
                // Duplicates are removed so the operation log is written once per order, turning
                // [A, A, B] into [A, B].
                var orderids = orderIds.Distinct().ToList();
                if (!StringHelper.IsEmpty(orderids))
                {
                    orderids.ForEach(n =>
                    {
                        _commonMethod.ShippingOrderOperationNew(n, string.Empty, "Outbound_000112", string.Empty, "OutboundInfoService_000381", _unity);
                    });
                }
                // The auto-fill step receives the original list, which may still contain repeated
                // order IDs.
                ShippingOrderAutoFillModelData(orderIds);
                _unitOfWork.Commit(true);
                transaction.Commit();
            }
            catch (Exception e)
            {
                // A failure during rollback is only logged, so the caller still receives the
                // original error message.
                try
                {
                    transaction.Rollback();

                }
                catch (Exception ex)
                {
                    LogEx.LogDebug(ex.Message);
                }
                // Errors are returned as EXEC_RESULT "N" with the exception message rather than
                // thrown.
                return new WebApiResult
                {
                    EXEC_RESULT = "N",
                    ERROR_MSG = e.Message,
                };
            }
            finally
            {
                transaction.Dispose();
            }
            // Reached only when both commits succeed. It returns "Y" with a localised success
            // text.
            return new WebApiResult
            {
                EXEC_RESULT = "Y",
                ERROR_MSG = C.R("取消成功"),
            };
        }
        /// <summary>
        /// 设置病单
        /// </summary>
        public void DiseaseUp(string id, string typeid, string isWave)
        {
            var orderIds = new List<string>();
            // Only the exact value "Y" treats id as a wave ID. Any other value, null included,
            // treats it as a single shipping order ID.
            if (isWave == "Y")
            {
                var details = _repo.GetByQuery<wave_detail>(q => q.WAVE_ID == id);
                orderIds.AddRange(details.Select(s => s.SHIPPING_ORDER_ID));
            }
            else
            {
                orderIds.Add(id);
            }
            var transaction = _unitOfWork.DataContext.Database.BeginTransaction();
            try
            {
                // Each matching order gets the type code and is marked for update. IDs with no
                // order record are ignored.
                _repo.GetByQuery<shipping_order>(q => orderIds.Contains(q.SHIPPING_ORDER_ID)).ForEach(f =>
                {
                    f.DISEASE_TYPE_SC = typeid;
                    _repo.Update<shipping_order>(f);
                });

                // The unit of work is saved first and then the transaction is committed, mirroring
                // CancelReview.
                _unitOfWork.Commit(true);
                transaction.Commit();
            }
            catch (Exception ex)
            {
                try
                {
                    transaction.Rollback();

                }
                catch (Exception ex1)
                {
                    LogEx.LogDebug(ex1.Message);
                }
                // After a rollback attempt, whose own failure is only logged, the original
                // exception is rethrown.
                throw ex;
            }
            finally
            {
                transaction.Dispose();
            }
        }
    }
}
