/*
 * Receives, rejects and relocates warehouse stock, and summarizes receipts for putaway sampling.
 * The constructor resolves shared dependencies once from the work context, and the login user and
 * session id are fetched lazily and cached. The reject paths validate receipt lines first, then
 * set commit suppression on the unit-of-work wrapper and the receipt service before any Decline
 * call, and close the receipt lines last. WholeLocMove groups matching stock by owner and builds
 * one confirmed move order per owner inside a single ReadCommitted transaction, committing the
 * unit of work per owner but the transaction only after every owner succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.IService;
using Quantum.Framework;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.CommonModels;
using SCM.RoleManage.DTO;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.RuleExcute;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Service.CustomsDeclaration.Prilalix;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Query;
using System.Data;
using SCM.WMS7.Service.Mobile;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.Log;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class PrilalixService : BaseService, IPrilalixService
    {
        /// <summary>
        /// Resolver for the other dependencies held here and for services fetched on each call.
        /// </summary>
        private IWmsWorkContext _unity;

        private CrudRepositoryBase _repo;

        private DTO_LOGIN_USER_INFO _user;

        private UnitOfWork<scmwmsContext> _unitofWork;

        private CacheOwnerInfo cacheOwnerInfo;

        private WHConfigQueryDTO wh;

        private CacheReceiptInfo cacheReceiptInfo;

        private UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;

        private bool _isConvertValue;

        private string _userSsid;

        private List<ShippingOrderEditDTO> _orders;


        public PrilalixService(IWmsWorkContext unity)
        {
            _unity = unity;
            _repo = _unity.Resolve<CrudRepositoryBase>();
            _unitofWork = _unity.Resolve<UnitOfWork<scmwmsContext>>();

            cacheOwnerInfo = _unity.Resolve<CacheOwnerInfo>();
            wh = _unity.Resolve<WHConfigQueryDTO>();
            cacheReceiptInfo = _unity.Resolve<CacheReceiptInfo>();
            unitOfWorkWrap = _unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
        }

        /// <summary>
        /// Fetched once and cached; if the lookup returns null, the next access queries again.
        /// </summary>
        private DTO_LOGIN_USER_INFO LoginUser
        {
            get
            {
                if (_user == null)
                {
                    _user = UserContext.GetLoginUser();
                }

                return _user;
            }
        }

        /// <summary>
        /// Cached after the first non-empty value; an empty result is re-fetched on the next
        /// access.
        /// </summary>
        private string UserSsid
        {
            get
            {
                if (string.IsNullOrEmpty(_userSsid))
                {
                    _userSsid = UserContext.GetUserCookieSsid();
                }

                return _userSsid;
            }
        }

        /// <summary>
        /// Returns the wrapper resolved in the constructor; the reject methods call ProhibitCommit
        /// on it.
        /// </summary>
        public UnitOfWorkWrap<scmwmsContext> UnitOfWorkWrap
        {
            get
            {
                return unitOfWorkWrap;
            }
        }

        public void ReceivingBySku(string receiptId, decimal lineId, string skuId, LotAttributeEditDTO lot, decimal receivedQty, List<string> userIds)
        {
            // The generate process receives the line id and quantity, and the post-process
            // receives the user ids. Both must be attached to the app service before
            // ManualReceiving runs, because ManualReceiving itself gets only the receipt, SKU and
            // lot.
            var process = _unity.Resolve<ReceivingGenerateDataProcess>();
            var receiptAppService = _unity.Resolve<ReceiptReceivingAppService>();

            process.Init(receiptId, lineId, receivedQty);
            receiptAppService.SetGenerateProcess(process);

            var postProcess = _unity.Resolve<ReceivingUserPerformanceDataProcess>();
            postProcess.Init(userIds);
            receiptAppService.SetCustomizeProcess(postProcess);

            receiptAppService.ManualReceiving(receiptId, skuId, new LotAttributeInfo() { Lot = lot });
        }

        public void RejectReceiving(string receiptId, decimal lineId, string damageReasonSc, decimal receivedQty)
        {
            var service = _unity.Resolve<IReceiptService>();
            // CheckExists runs first because the quantity and status checks dereference the
            // detail.
            var receiptDetail = _repo.GetByID<receipt_detail>(receiptId, lineId);
            CheckExists(receiptDetail);
            // The remaining quantity comes from GetDecReduce applied to the expected, received and
            // rejected quantities, and the requested reject quantity may not exceed it.
            CheckRejectQty(CommonMethod.GetDecReduce(receiptDetail.EXPECTED_QTY, receiptDetail.RECEIVED_QTY, receiptDetail.REJECTED_QTY), receivedQty);
            CheckOrderDetailStatus(receiptDetail);
            // Commit suppression on both the wrapper and the receipt service is set before
            // Decline.
            UnitOfWorkWrap.ProhibitCommit();
            List<ReceiptDetailDeclineDTO> list = new List<ReceiptDetailDeclineDTO>();
            list.Add(new ReceiptDetailDeclineDTO() { Qty = receivedQty, LineId = lineId });
            service.DisabledAutoCommit();
            service.Decline(receiptId, lineId, list);
            // The damage reason and auto-filled fields are written to the detail after Decline,
            // and then the detail is persisted through the repository.
            receiptDetail.DAMAGE_REASON_SC = damageReasonSc;
            AutoFillModelData(receiptDetail);
            _repo.Update(receiptDetail);

            // close order
            _unity.Resolve<ReceiptAppService>().CloseReceipt(receiptId, new List<decimal>() { lineId });
        }

        public void BatchRejectReceiving(string receiptId, string damageReasonSc)
        {
            var service = _unity.Resolve<IReceiptService>();
            // Every line of the receipt is validated before anything is declined, so a single
            // closed line aborts the batch with no decline done.
            var receipDetailList = _repo.GetByQuery<receipt_detail>((d => d.RECEIPT_ID == receiptId));
            if (receipDetailList != null && receipDetailList.Count > 0)
            {
                foreach (var receiptDetail in receipDetailList)
                {
                    CheckExists(receiptDetail);
                    CheckOrderDetailStatus(receiptDetail);
                }
            }

            UnitOfWorkWrap.ProhibitCommit();
            service.DisabledAutoCommit();
            receipDetailList.ForEach(d =>
            {
                List<ReceiptDetailDeclineDTO> list = new List<ReceiptDetailDeclineDTO>();
                // Each line declines its full remaining quantity, so no CheckRejectQty is needed.
                // An empty receipt declines nothing, but CloseReceipt still runs.
                list.Add(new ReceiptDetailDeclineDTO() { Qty = CommonMethod.GetDecReduce(d.EXPECTED_QTY, d.RECEIVED_QTY, d.REJECTED_QTY), LineId = d.LINE_ID });
                service.Decline(receiptId, d.LINE_ID, list);
                d.DAMAGE_REASON_SC = damageReasonSc;
                AutoFillModelData(d);
            });
            // close order
            _unity.Resolve<ReceiptAppService>().CloseReceipt(new List<string> { receiptId }, null, null);
        }

        /// <summary>
        /// Equality is allowed: with 4 units remaining, rejecting 4 passes and rejecting 5 throws.
        /// </summary>
        private void CheckRejectQty(decimal unReceiveQty, decimal rejectQty)
        {
            if (rejectQty > unReceiveQty)
            {
                throw new BusinessException(C.R("拒收量大于可收货量,请检查!"));
            }
        }

        private void CheckExists(receipt_detail detail)
        {
            if (detail == null)
            {
                throw new BusinessException(C.R(("AssetsManager_000018")));
            }
        }

        /// <summary>
        /// When no statuses are passed, as in every call here, only the closed-status check
        /// applies.
        /// </summary>
        private void CheckOrderDetailStatus(receipt_detail detail, params int[] status)
        {
            if (detail.RECEIPT_STATUS_SC.Equals(CommonStatus.Closed))
            {
                throw new BusinessException(C.R($"订单[{detail.RECEIPT_ID}]明细行[{detail.LINE_ID}]为[关闭]状态,不能操作,请检查!"));
            }

            if (status.Length > 0 && !status.Contains(detail.RECEIPT_STATUS_SC))
            {
                var sys = new SysCodeSetting(SysCodeSetting.RECEIPT_STATUS);
                // Each allowed status code is turned into its display name through the
                // receipt-status code setting, and the names are joined into the message.
                throw new BusinessException(string.Format(C.R("VAS_000013"), string.Join(",", (status.Select(n => sys.GetDetailName(n.ToString()))).ToArray())));
            }
        }

        public void WholeLocMove(string skuId, string loc, string toLoc, decimal moveQty, List<string> ownerIds, LotAttributeEditDTO lot)
        {
            // 生成移库单
            loc = loc.CoventLoc2DbValue(_unity);
            // Both locations are converted to their stored form before the inventory query
            // compares LOC.
            toLoc = toLoc.CoventLoc2DbValue(_unity);

            var models = _repo.GetQueryableByQuery<vinventory>
                (p => ownerIds.Contains(p.OWNER_ID) && p.SKU_ID == skuId && p.LOC == loc && p.INV_QTY > 0, false);
            // The lot is optional. When it is given, its attributes become dynamic query
            // conditions that narrow the owner, SKU and location match.
            if (lot != null)
            {
                var settings = new QueryModel();
                List<ConditionItem> conbin = CommonMethod.BuildConditionItemListByLotAttribute(lot);
                settings.Items.AddRange(conbin);
                models = models.Where(settings, "");
            }
            var invList = models.ToList<vinventory>();
            CheckExists(invList);
            // Validates the total quantity against the whole result set before any owner is
            // processed.
            CheckMoveQty(invList, moveQty);

            var invDic = invList.GroupBy(p => p.OWNER_ID).ToDictionary(k => k.Key, v => v.ToList<vinventory>());
            // Caches every owner up front so that BuildInvMoveEditDto can read serial control and
            // SKU owner from the cache.
            cacheOwnerInfo.AddOwners(invDic.Keys.ToArray(), false);


            var invMoveService = _unity.Resolve<InvMoveService>();
            var tran = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted);
            try
            {
                foreach (var itemOnwer in invDic)
                {
                    // Only rows with available quantity are moved; an owner with none gets no move
                    // order.
                    var invs = itemOnwer.Value.Where(p => p.AVAILABLE_QTY > 0).ToList();
                    if (invs.Any())
                    {
                        // Save InvMove
                        var invMove = BuildInvMoveEditDto(itemOnwer.Key);
                        AutoFillModelData(invMove);
                        invMove.MOVE_STATUS_SC = InvMoveStatus.Confirmed;
                        invMoveService.SetData(invMove, true);

                        // save details
                        var invMoveDetailList = BuildInvMoveDetailEditDto(itemOnwer.Key, invs, invMoveService.Order?.MOVE_ID, toLoc, ref moveQty);
                        invMoveDetailList.ForEach(p => p.MOVE_STATUS_SC = InvMoveStatus.Confirmed);
                        var syncResult = invMoveService.AddDetails(invMoveDetailList);
                        // The first detail reported with IS_OK "N" aborts the whole move with its
                        // error message.
                        if (syncResult != null)
                        {
                            if (syncResult.Any(p => p.IS_OK == "N"))
                            {
                                throw new BusinessException(C.R(syncResult.FirstOrDefault(p => p.IS_OK == "N")?.ERROR_MSG));
                            }
                        }

                        invMoveService.AddComplatedDetails(false);
                        // The unit of work is committed per owner, but all of it stays inside the
                        // outer transaction, which commits only after every owner is done.
                        _unitofWork.Commit(true);
                    }
                }

                tran.Commit();
            }
            catch (Exception ex)
            {
                // Failures during reset or rollback are only logged, so the original exception is
                // the one that propagates.
                try
                {
                    _unitofWork.Reset();
                    tran.Rollback();
                }
                catch (Exception ex1)
                {
                    LogEx.LogDebug(ex1.Message);
                }

                throw ex;
            }
            finally
            {
                if (tran != null)
                {
                    tran.Dispose();
                }
            }
        }

        private UDFSettingDTO _udfSetting;
        /// <summary>
        /// Overwrites any setting stored by an earlier call.
        /// </summary>
        public void SetUdfSetting(UDFSettingDTO udfSetting)
        {
            _udfSetting = udfSetting;
        }

        private UDFSettingDTO _receitpDetailUdfSetting;
        public void SetReceiptInfoUdfSetting(UDFSettingDTO udfSetting)
        {
            _receitpDetailUdfSetting = udfSetting;
        }

        private List<OrderDetailUdfDTO> _orderDetailudfs;

        /// <summary>
        /// Allocates the quantity greedily over the rows in order. For example, moveQty 15 with
        /// usable quantities 10 and 8 gives lines of 10 and 5, leaves moveQty at 0 and stops. If
        /// moveQty is already 0 on entry, one zero-quantity line is still added before the loop
        /// breaks. Line ids restart at 1 on every call.
        /// </summary>
        private List<InvMoveDetailEditDTO> BuildInvMoveDetailEditDto(string ownerId, List<vinventory> invList, string moveId, string toLoc, ref decimal moveQty)
        {
            var invQueryDtoList = WmsAutoMapper.Mapper.Map<List<vinventory>, List<InvQueryDTO>>(invList);
            var detail = new List<InvMoveDetailEditDTO>();
            int id = 1;
            foreach (var invQueryDTO in invQueryDtoList)
            {
                var editDto = new InvMoveDetailEditDTO();
                WmsAutoMapper.Mapper.Map<InvQueryDTO, InvMoveDetailEditDTO>(invQueryDTO, editDto);
                var realQty = (moveQty >= invQueryDTO.USABLE_QTY) ? invQueryDTO.USABLE_QTY : moveQty;
                moveQty = moveQty - realQty;

                editDto.MOVE_QTY = realQty;
                editDto.MOVE_CONFIRM_QTY = 0;
                editDto.MOVE_STATUS_SC = InvMoveStatus.New;
                editDto.TO_LOC = toLoc;
                // The target case and LPN are copied from the source row, so stock keeps its case
                // and LPN at the new location.
                editDto.TO_CASE_ID = invQueryDTO.CASE_ID;
                editDto.TO_LPN_ID = invQueryDTO.LPN_ID;
                editDto.MOVE_ID = moveId;
                editDto.LINE_ID = (id++);

                detail.Add(editDto);
                if (moveQty <= 0)
                {
                    break;
                }
            }

            return detail;
        }

        /// <summary>
        /// Mode, type and reason are fixed codes. Serial control and SKU owner are left null when
        /// the owner is missing from the cache.
        /// </summary>
        private InvMoveEditDTO BuildInvMoveEditDto(string ownerId)
        {

            var invMove = new InvMoveEditDTO()
            {
                WH_ID = wh.WH_GID,
                OWNER_ID = ownerId,
                MOVE_STATUS_SC = InvMoveStatus.New,
                MOVE_MODE_SC = "RFMove",
                MOVE_TYPE_SC = "Normal",
                MOVE_REASON_SC = "Optimize",
                MOVE_DATE = DateTime.Now
            };

            var owner = cacheOwnerInfo.GetOwner(ownerId);
            invMove.SERIAL_CONTROL = owner?.SERIAL_CONTROL;
            invMove.SKU_OWNER_ID = owner?.SKU_OWNER_ID;

            return invMove;
        }

        private void CheckExists(List<vinventory> invList)
        {
            if (invList == null || !invList.Any())
            {
                throw new BusinessException(C.R(("未查询到符合条件的库存,请检查!")));
            }
        }

        /// <summary>
        /// With several owners, the move must take everything: moveQty must equal both the
        /// available total and the inventory total. For example, available 20 and inventory 25 fail
        /// for any moveQty. With one owner, any moveQty up to the available total passes.
        /// </summary>
        private void CheckMoveQty(List<vinventory> invList, decimal moveQty)
        {
            var owners = invList.Select(p => p.OWNER_ID).Distinct().ToList<string>();
            var avilableQtyTotal = invList.Sum(p => p.AVAILABLE_QTY);
            var invQtyTotal = invList.Sum(p => p.INV_QTY);
            if (owners.Count > 1)
            {
                if (avilableQtyTotal != moveQty)
                {
                    throw new BusinessException(C.R("多个货主移动量不等于可用库存,不允许移动,请检查!"));
                }

                if (invQtyTotal != moveQty)
                {
                    throw new BusinessException(C.R("多个货主移动量不等于库存量,不允许移动,请检查!"));
                }

            }
            else
            {
                if (moveQty > avilableQtyTotal)
                {
                    throw new BusinessException(C.R("货品移动量大于可用库存量,不允许移动,请检查!"));
                }
            }

        }

        /// <summary>
        /// Returns the distinct owner ids holding the SKU in the inventory view, or an empty list
        /// when none do.
        /// </summary>
        public List<string> GetOwnerbySku(string skuId)
        {
            var models = _repo.GetByQuery<vinv_lot_loc_lpn_case>(x => x.SKU_ID == skuId);
            return models.Select(x => x.OWNER_ID).Distinct().ToList<string>();
        }

        private void CheckExists(receipt receipt)
        {
            if (receipt == null)
            {
                throw new BusinessException(C.R(("数据不存在或已删除,请检查!")));
            }
        }

        /// <summary>
        /// Set loads the receipt into the cache, and the method returns null when no receipt is
        /// found. The receiving date range is the earliest and latest creation date among the
        /// receipt's detail history rows.
        /// </summary>
        public object PutawaySamplingSearch(string receiptId)
        {
            cacheReceiptInfo.Set(receiptId);
            var model = cacheReceiptInfo.Receipt;
            if (model == null)
            {
                return null;
            }
            var details = cacheReceiptInfo.ReceiptDetailHistorys;
            return new
            {
                RECEIPT_ID = model.RECEIPT_ID,
                EXTERNAL_RECEIPT_ID2 = model.EXTERNAL_RECEIPT_ID2,
                VENDOR_NAME = model.VENDOR_NAME,
                WAREHOUSE_REF = model.WAREHOUSE_REF,
                RECEIPT_DATE_BEGIN = details.Min(p => p.CREATED_DATE),
                RECEIPT_DATE_END = details.Max(p => p.CREATED_DATE),
            };
        }
    }
}
