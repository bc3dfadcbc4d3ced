/*
 * Carries out warehouse steps for a returns and receiving flow: rejecting receipt quantities (one
 * line or a whole receipt), receiving by SKU with a user-performance post-step, recording a
 * sampling result on a receipt, looking up return candidates for a SKU at a location, and moving
 * stock out of a location. Collaborators are resolved from the work context in the constructor,
 * and the login user and cookie ssid are read lazily and cached. The private Check helpers throw
 * BusinessException before anything is written. The rejection paths call ProhibitCommit on the
 * wrapper and disable the receipt service's auto-commit before any Decline runs, then close the
 * receipt. WholeLocMove writes one confirmed move order per owner inside a single ReadCommitted
 * database transaction.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using Quantum.Applications;
using Quantum.Framework;
using Dapper;
using Quantum.Framework.WebApp;
using Quantum.Framework.Infrastructure.Exception_Log;
using SCM.Contract.WebWork;
using Newtonsoft.Json;
using System.Web;
using AutoMapper;
using AutoMapper.QueryableExtensions;
using SCM.WMS7.DTO;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using QueryableExtensions = Quantum.FrameWorkCore.EFEx.DynamicSearch.QueryableExtensions;
using MySqlConnector;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.QueryWrap;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Entry.ASN;
using SCM.WMS7.DTO.Entry;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Application;
using SCM.WMS7.DTO.Query.OutBound;
using SCM.WMS7.DTO.Query.InBound;
using SCM.WMS7.DTO.Query.Inventory;
using SCM.WMS7.DTO.Query.BaseInfo;
using SCM.Contract.WMS7.Request.WM.InboundStage;
using SCM.WMS7.DTO.Application.Mix;
using SCM.WMS7.DTO.Application.Clc;
using SCM.WMS7.DTO.Query.PutAway;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Entry.BaseInfo;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.Edit;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Service.Common.EFEx;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.Service.Inv;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.CustomsDeclaration.Prilalix;
using IsolationLevel = System.Data.IsolationLevel;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class PrilalixService : BaseService, IPrilalixService
    {
        /// <summary>
        /// Service locator for this class: the constructor and several methods resolve
        /// repositories, caches and other services from it.
        /// </summary>
        private IWmsWorkContext _unity;
        /// <summary>
        /// Repository used for every read and entity update in this class.
        /// </summary>
        private readonly CrudRepositoryBase _repo;
        /// <summary>
        /// 登录用户信息
        /// </summary>
        DTO_LOGIN_USER_INFO _user;

        /// <summary>
        /// Reads the login user on first access and caches it in _user. Later accesses on the same
        /// instance reuse that object.
        /// </summary>
        DTO_LOGIN_USER_INFO LoginUser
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
        /// Unit of work behind the repository. PutawaySampling commits through it. WholeLocMove
        /// opens its database transaction on its DataContext and commits through it once per owner.
        /// </summary>
        private readonly UnitOfWork<scmwmsContext> _unitofWork;

        /// <summary>
        /// 缓存货主信息服务
        /// </summary>
        CacheOwnerInfo cacheOwnerInfo;

        /// <summary>
        /// 仓库类型
        /// </summary>
        WHConfigQueryDTO wh;

        /// <summary>
        /// 缓存ASN单服务
        /// </summary>
        CacheReceiptInfo cacheReceiptInfo;

        /// <summary>
        /// Wrapper on which the rejection methods call ProhibitCommit before declining.
        /// </summary>
        UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;
        public UnitOfWorkWrap<scmwmsContext> UnitOfWorkWrap
        {
            get
            {
                return unitOfWorkWrap;
            }
        }

        /// <summary>
        /// Fetched lazily from the cookie. Because the check is IsNullOrEmpty, an empty result is
        /// fetched again on every access.
        /// </summary>
        private string UserSsid
        {
            get
            {
                if (string.IsNullOrEmpty(_userSsid))
                    _userSsid = UserContext.GetUserCookieSsid();
                return _userSsid;
            }
        }

        /// <summary>
        /// 1.0-235080806:外部请求单UDF设置
        /// </summary>
        UDFSettingDTO _udfSetting;
        /// <summary>
        /// 1.0-235080806:ASN单明细UDF设置
        /// </summary>
        UDFSettingDTO _receitpDetailUdfSetting;
        /// <summary>
        /// 1.0-235080806:出库外部单明细UDF设置
        /// </summary>
        List<OrderDetailUdfDTO> _orderDetailudfs;
        /// <summary>
        /// 1.0-23022201136:判断是否转换值
        /// </summary>
        bool _isConvertValue;
        /// <summary>
        /// Backing field for UserSsid.
        /// </summary>
        private string _userSsid;

        List<ShippingOrderEditDTO> _orders;

        /// <summary>
        /// 检查拒收量
        /// </summary>
        /// <param name="unReceiveQty">可收货量</param>
        /// <param name="rejectQty">拒收量</param>
        void CheckRejectQty(decimal unReceiveQty, decimal rejectQty)
        {
            // Only a strictly larger rejection fails. For example, with 5 receivable, rejecting 5
            // passes and rejecting 6 throws.
            if (rejectQty > unReceiveQty)
            {
                throw new BusinessException("拒收量大于可收货量,请检查!".R());
            }
        }

        /// <summary>
        /// 检查明细是否存在
        /// </summary>
        /// <param name="detail">明细</param>
        void CheckExists(receipt_detail detail)
        {
            if (detail == null)
            {
                throw new BusinessException("AssetsManager_000018".R());
            }
        }

        /// <summary>
        /// 检查订单明细状态
        /// </summary>
        /// <param name="detail">订单明细</param>
        /// <param name="status">状态集合</param>
        void CheckOrderDetailStatus(receipt_detail detail, params int[] status)
        {
            // A closed line always throws here, even when Closed appears in the allowed status
            // list.
            if (detail.RECEIPT_STATUS_SC.Equals(CommonStatus.Closed))
            {
                throw new BusinessException(string.Format("订单[{0}]明细行[{1}]为[关闭]状态,不能操作,请检查!", detail.RECEIPT_ID, detail.LINE_ID).R());
            }

            // An empty status list accepts any status that is not closed, and every caller in this
            // class passes none. Otherwise the message lists the allowed statuses by their display
            // names from the receipt status code table.
            if (status.Length > 0 && !status.Contains(detail.RECEIPT_STATUS_SC))
            {
                var sys = new SysCodeSetting(SysCodeSetting.RECEIPT_STATUS);
                throw new BusinessException(string.Format("VAS_000013".R(), string.Join(",", status.Select(n => sys.GetDetailName(n.ToString())))));
            }
        }

        /// <summary>
        /// 设置UDFSetting
        /// </summary>
        /// <param name="udfSetting"></param>
        public void SetUdfSetting(UDFSettingDTO udfSetting)
        {
            _udfSetting = udfSetting;
        }

        /// <summary>
        /// 设置ASN单明细UDFSetting
        /// </summary>
        /// <param name="udfSetting"></param>
        public void SetReceiptInfoUdfSetting(UDFSettingDTO udfSetting)
        {
            // Read by ProcessHistoryUdf. While it is null, history UDF processing is skipped.
            _receitpDetailUdfSetting = udfSetting;
        }

        /// <summary>
        /// 构造库存移动新增编辑DTO
        /// </summary>
        /// <param name="ownerId">货主ID</param>
        /// <param name="invList">库存</param>
        /// <param name="moveId">库存移动单号</param>
        /// <param name="toLoc">目的</param>
        /// <param name="moveQty">移动量</param>
        /// <returns>库存移动新增编辑DTO</returns>
        List<InvMoveDetailEditDTO> BuildInvMoveDetailEditDto(string ownerId, List<vinventory> invList, string moveId, string toLoc, ref decimal moveQty)
        {
            // Maps the inventory rows to query DTOs so that USABLE_QTY and the other fields can be
            // mapped onto each move detail.
            var invs = WmsAutoMapper.Mapper.Map<List<vinventory>, List<InvQueryDTO>>(invList);
            var details = new List<InvMoveDetailEditDTO>();
            var num = 1;
            foreach (var item in invs)
            {
                var detail = new InvMoveDetailEditDTO();
                WmsAutoMapper.Mapper.Map(item, detail);

                // Greedy allocation: each row takes the smaller of the remaining quantity and its
                // usable quantity. For example, moveQty 10 over rows with 6 and 8 usable gives a
                // first line of 6 (4 left) and a second line of 4 (0 left), and then the loop
                // stops.
                var qty = moveQty >= item.USABLE_QTY ? item.USABLE_QTY : moveQty;
                // The remainder is written back through ref, so the caller sees what is still
                // unallocated. If the rows run out first, it stays positive.
                moveQty = moveQty - qty;
                detail.MOVE_QTY = qty;
                detail.MOVE_CONFIRM_QTY = 0;
                detail.MOVE_STATUS_SC = DTO.Enum.InvMoveStatus.New;
                detail.TO_LOC = toLoc;
                detail.TO_CASE_ID = item.CASE_ID;
                detail.TO_LPN_ID = item.LPN_ID;
                detail.MOVE_ID = moveId;
                // Line ids start at 1 on each call, so numbering restarts for every move order.
                detail.LINE_ID = num++;
                details.Add(detail);
                // Stops as soon as the quantity is used up, so rows after that point produce no
                // detail line.
                if (moveQty <= 0)
                    break;
            }
            return details;
        }

        /// <summary>
        /// 构造库存移动新增编辑DTO
        /// </summary>
        /// <param name="ownerId">货主ID</param>
        /// <returns>库存移动新增编辑DTO</returns>
        InvMoveEditDTO BuildInvMoveEditDto(string ownerId)
        {
            // The header gets fixed values (new status, RF move mode, normal type, optimize
            // reason) and the warehouse id from the resolved warehouse config. WholeLocMove later
            // overrides the status to Confirmed.
            var master = new InvMoveEditDTO
            {
                WH_ID = wh.WH_GID,
                OWNER_ID = ownerId,
                MOVE_STATUS_SC = DTO.Enum.InvMoveStatus.New,
                MOVE_MODE_SC = "RFMove",
                MOVE_TYPE_SC = "Normal",
                MOVE_REASON_SC = "Optimize",
                MOVE_DATE = DateTime.Now
            };

            // Serial control and SKU owner come from the owner cache. Both stay null when the
            // owner is not in the cache.
            var owner = cacheOwnerInfo.GetOwner(ownerId);
            master.SERIAL_CONTROL = owner?.SERIAL_CONTROL;
            master.SKU_OWNER_ID = owner?.SKU_OWNER_ID;
            return master;
        }

        /// <summary>
        /// 检查库存是否存在
        /// </summary>
        /// <param name="invList">库存</param>
        void CheckExists(List<vinventory> invList)
        {
            // A null list and an empty list both throw.
            if (invList == null || !invList.Any())
            {
                throw new BusinessException("未查询到符合条件的库存,请检查!".R());
            }
        }

        /// <summary>
        /// 检查移动量
        /// </summary>
        /// <param name="invList">库存满足条件的集合</param>
        /// <param name="moveQty">移动量</param>
        void CheckMoveQty(List<vinventory> invList, decimal moveQty)
        {
            // With more than one owner, the move must take exactly the whole location: the
            // quantity has to equal both the total available and the total inventory. For example,
            // two owners with 3 and 4 available and 7 on hand allow a move of 7, while a move of 5
            // throws. With a single owner, the only rule is that available must not be below the
            // move quantity.
            var ownerIds = invList.Select(p => p.OWNER_ID).Distinct().ToList();
            var s = invList.Sum(p => p.AVAILABLE_QTY);
            var s2 = invList.Sum(p => p.INV_QTY);
            if (ownerIds.Count > 1)
            {
                if (s != moveQty)
                {
                    throw new BusinessException("多个货主移动量不等于可用库存,不允许移动,请检查!".R());
                }
                if (s2 != moveQty)
                {
                    throw new BusinessException("多个货主移动量不等于库存量,不允许移动,请检查!".R());
                }
            }
            else if (s < moveQty)
            {
                throw new BusinessException("货品移动量大于可用库存量,不允许移动,请检查!".R());
            }
            
        }
        /// <summary>
        /// 根据skuid查找ownerid
        /// </summary>
        /// <returns></returns>
        public List<string> GetOwnerbySku(string skuId)
        {
            // Distinct owners that hold any stock of this SKU in the inventory view.
            return _repo.GetByQuery<vinv_lot_loc_lpn_case>(x => x.SKU_ID == skuId).Select(x => x.OWNER_ID).Distinct().ToList();
        }
        /// <summary>
        /// 检查ASN单是否存在
        /// </summary>
        /// <param name="receipt">ASN单</param>
        void CheckExists(receipt receipt)
        {
            // A null receipt throws.
            if (receipt == null)
            {
                throw new BusinessException("数据不存在或已删除,请检查!".R());
            }
        }

        /// <summary>
        /// 电商退货扫描确认
        /// </summary>
        /// <param name="receiptId"></param>
        /// <returns></returns>
        public object PutawaySamplingSearch(string receiptId)
        {
            // Set loads the receipt into the cache, and Receipt and ReceiptDetailHistorys are then
            // read from there. A missing receipt returns null instead of throwing.
            cacheReceiptInfo.Set(receiptId);
            var receipt = cacheReceiptInfo.Receipt;

            if (receipt == null)
                return null;
            var details = cacheReceiptInfo.ReceiptDetailHistorys;
            // Returns the receipt references together with the earliest and latest creation dates
            // of its detail history, as an anonymous object.
            return new { receipt.RECEIPT_ID, receipt.EXTERNAL_RECEIPT_ID2, receipt.VENDOR_NAME, receipt.WAREHOUSE_REF, min = details.Min(p => p.CREATED_DATE), max = details.Max(p => p.CREATED_DATE) };
        }

        /// <summary>
        /// 电商退货扫描确认
        /// </summary>
        /// <param name="receiptId"></param>
        /// <returns></returns>
        public void PutawaySampling(string receiptId, string samplingResult)
        {
            // Unlike the search, this path throws when the receipt does not exist.
            cacheReceiptInfo.Set(receiptId);
            var receipt = cacheReceiptInfo.Receipt;
            CheckExists(receipt);

            var receiptUdf = cacheReceiptInfo.ReceiptUdf;
            // Overwrites R_UDF10 with the sampling result, the user id and the current time,
            // joined by "|".
            receiptUdf.R_UDF10 = String.Join("|", samplingResult, LoginUser.UserID, DateTime.Now.ToDateTime());

            AutoFillModelData(receiptUdf);

            // The UDF row is updated and committed right away through the unit of work.
            _repo.Update(receiptUdf);

            _unitofWork.Commit();
        }

        /// <summary>
        /// 检查上架明细是否存在
        /// </summary>
        /// <param name="putawayDetails">上架明细</param>
        void CheckExists(List<putaway_detail> putawayDetails)
        {
            // A null list and an empty list both throw.
            if (putawayDetails == null || !putawayDetails.Any())
            {
                throw new BusinessException("未查询到符合条件的上架明细,请检查!".R());
            }
        }

        /// <summary>
        /// 检查上架建议货位是否存在
        /// </summary>
        /// <param name="suggestLocs">指导的货位列表</param>
        void CheckLocExists(List<string> suggestLocs)
        {
            // A null list and an empty list of suggested locations both throw.
            if (suggestLocs == null || !suggestLocs.Any())
            {
                throw new BusinessException("未建议到符合条件的货位,请检查!".R());
            }
        }

        /// <summary>
        /// 检查上架数量
        /// </summary>
        /// <param name="waitPutawayQty">可上架数量</param>
        /// <param name="putawayQty">上架数量</param>
        void CheckPutawayQty(decimal waitPutawayQty, decimal putawayQty)
        {
            // Putting away exactly the waiting quantity is allowed. Only a larger quantity throws.
            if (putawayQty > waitPutawayQty)
            {
                throw new BusinessException(string.Format("上架数量{0}超过可上架数量{1},请检查!", putawayQty, waitPutawayQty).R());
            }
        }

        /// <summary>
        /// 检查上上架确认数量
        /// </summary>
        /// <param name="waitPutawayQty">可上架数量</param>
        /// <param name="putawayQty">上架数量</param>
        void CheckPutawayConfirmQty(decimal waitPutawayQty, decimal putawayQty)
        {
            // Confirmation requires an exact match: any difference in either direction throws.
            if (putawayQty != waitPutawayQty)
            {
                throw new BusinessException(string.Format("上架数量{0}不等于上架任务数量{1},请检查!", putawayQty, waitPutawayQty).R());
            }
        }

        /// <summary>
        /// 检查上架任务是否存在
        /// </summary>
        /// <param name="taskDetails">上架明细</param>
        void CheckExists(List<putaway_task_detail> taskDetails)
        {
            // A null list and an empty list both throw.
            if (taskDetails == null || !taskDetails.Any())
            {
                throw new BusinessException("未查询到符合条件的上架任务,请检查!".R());
            }
        }
        /// <summary>
        /// 查询退货信息
        /// </summary>
        /// <param name="skuId"></param>
        /// <param name="lot"></param>
        /// <param name="loc"></param>
        /// <returns></returns>
        public object GetReturnOrderInfo(string skuId, LotAttributeEditDTO lot, string loc)
        {
            // Rows for the SKU at the location with positive inventory. When a lot is given, its
            // attributes are applied as dynamic query conditions.
            var invs = _repo.GetQueryableByQuery<vinventory_std>(p => p.SKU_ID == skuId && p.LOC == loc && p.INV_QTY > 0, false);
            if (lot != null)
            {
                QueryModel querymodel = new QueryModel();
                List<ConditionItem> conditionItems = CommonMethod.BuildConditionItemListByLotAttribute(lot);
                querymodel.Items.AddRange(conditionItems);
                invs = QueryableExtensions.Where(invs, querymodel, "");
            }
            var inv = invs.ToList();
            // Returns null when no inventory matches.
            if (inv == null || !inv.Any())
            {
                return null;
            }
            var ownerIds = inv.Select(p => p.OWNER_ID).Distinct().ToList();
            // Loads the owners into the cache so their names can be resolved. The name is null for
            // an owner the cache cannot return.
            cacheOwnerInfo.AddOwners(ownerIds.ToArray());
            var wms_owner = inv.GroupBy(g => g.OWNER_ID).Select(p => p.Key).Select(a => new { wmsOwnerId = a, wmsOwnerName = cacheOwnerInfo.GetOwner(a)?.OWNER_NAME }).ToList();
            // The vendor is taken from the first matching row only, and the receipt lookup below
            // filters on that vendor.
            var invInfo = inv.FirstOrDefault();
            var statuss = new List<int>() { ReceiptStatus.PartReceived, ReceiptStatus.Received, CommonStatus.Closed };
            // Receipt lines from the last three months for the same SKU, any of the found owners
            // and that vendor, limited to part-received, received or closed status and excluding
            // lines whose RD_UDF4 marks them as gifts. They are returned newest first.
            var date = DateTime.Now.AddMonths(-3);
            var details = _repo.GetQueryableByQuery<v_receipt_detail_list>(p => p.SKU_ID == skuId && ownerIds.Contains(p.OWNER_ID) && p.VENDOR_ID == invInfo.VENDOR_ID && statuss.Contains(p.RECEIPT_STATUS_SC) && p.RD_UDF4 != "赠品" && p.CREATED_DATE >= date, false).OrderByDescending(o=>o.CREATED_DATE).Select(p => new { p.RECEIPT_ID, p.CREATED_DATE, p.SKU_ID, p.OWNER_ID, p.VENDOR_ID, p.EXTERNAL_RECEIPT_ID2, p.LINE_ID }).ToList();
            return new { vendorId = invInfo?.VENDOR_ID,vendorName=invInfo?.VENDOR_NAME, wms_owner, details };
        }
        /// <summary>
        /// 根据指定的货主ID获取货主对应的货品所有者
        /// </summary>
        /// <param name="ownerId"></param>
        /// <returns></returns>
        private string GetSkuOwnerId(string ownerId)
        {
            // Falls back to the given owner id when the owner is not cached or has no SKU owner.
            return cacheOwnerInfo.GetOwner(ownerId)?.SKU_OWNER_ID ?? ownerId;
        }

        /// <summary>
        /// 处理收货明细历史UDF
        /// </summary>
        /// <param name="history"></param>
        private void ProcessHistoryUdf(receipt_detail_history history)
        {
            if (_receitpDetailUdfSetting is null)
                return;

            // Applies the detail UDF setting to the history row through DTO.AutoMapper.Extend,
            // using the "RDH_" prefix.
            DTO.AutoMapper.Extend(history, _receitpDetailUdfSetting, "RDH_");
        }

        /// <summary>
        /// Rejects every line of a receipt. All lines are checked first, so one closed line stops
        /// the method before any decline is made.
        /// </summary>
        public void BatchRejectReceiving(string receiptId, string damageReasonSc)
        {
            var service = _unity.Resolve<IReceiptService>();
            var receipDetailList = _repo.GetByQuery<receipt_detail>((d => d.RECEIPT_ID == receiptId));
            if (receipDetailList != null && receipDetailList.Count > 0)
            {
                foreach (var receiptDetail in receipDetailList)
                {
                    CheckExists(receiptDetail);
                    CheckOrderDetailStatus(receiptDetail);
                }
            }

            // Commits are blocked and the receipt service's auto-commit is turned off before the
            // first Decline.
            UnitOfWorkWrap.ProhibitCommit();
            service.DisabledAutoCommit();
            receipDetailList.ForEach(d =>
            {
                List<ReceiptDetailDeclineDTO> list = new List<ReceiptDetailDeclineDTO>();
                // Each line declines the quantity that GetDecReduce derives from its expected,
                // received and rejected quantities. RejectReceiving uses the same figure as the
                // receivable limit.
                list.Add(new ReceiptDetailDeclineDTO() { Qty = CommonMethod.GetDecReduce(d.EXPECTED_QTY, d.RECEIVED_QTY, d.REJECTED_QTY), LineId = d.LINE_ID });
                service.Decline(receiptId, d.LINE_ID, list);
                // The damage reason and the audit fields are set on each line after its decline.
                d.DAMAGE_REASON_SC = damageReasonSc;
                AutoFillModelData(d);
            });
            // close order
            _unity.Resolve<ReceiptAppService>().CloseReceipt(new List<string> { receiptId }, null, null);
        }

        /// <summary>
        /// Receives by SKU with injected steps. The generate step gets the receipt, line and
        /// quantity, and the post step gets the user ids. Both must be attached to the receiving
        /// service before ManualReceiving runs. The lot is passed inside a LotAttributeInfo.
        /// </summary>
        public void ReceivingBySku(string receiptId, decimal lineId, string skuId, LotAttributeEditDTO lot, decimal receivedQty, List<string> userIds)
        {
            var process = _unity.Resolve<ReceivingGenerateDataProcess>();
            var receiptAppService = _unity.Resolve<ReceiptReceivingAppService>();

            process.Init(receiptId, lineId, receivedQty);
            receiptAppService.SetGenerateProcess(process);

            var postProcess = _unity.Resolve<ReceivingUserPerformanceDataProcess>();
            postProcess.Init(userIds);
            receiptAppService.SetCustomizeProcess(postProcess);

            receiptAppService.ManualReceiving(receiptId, skuId, new LotAttributeInfo() { Lot = lot });
        }

        /// <summary>
        /// Rejects part of one line. The checks run in order (existence, quantity against the
        /// receivable amount, status) before anything changes. Then the line declines the given
        /// quantity, stores the damage reason, is updated, and the receipt is closed for that line
        /// only.
        /// </summary>
        public void RejectReceiving(string receiptId, decimal lineId, string damageReasonSc, decimal receivedQty)
        {
            var service = _unity.Resolve<IReceiptService>();
            var receiptDetail = _repo.GetByID<receipt_detail>(receiptId, lineId);
            CheckExists(receiptDetail);
            CheckRejectQty(CommonMethod.GetDecReduce(receiptDetail.EXPECTED_QTY, receiptDetail.RECEIVED_QTY, receiptDetail.REJECTED_QTY), receivedQty);
            CheckOrderDetailStatus(receiptDetail);
            UnitOfWorkWrap.ProhibitCommit();
            List<ReceiptDetailDeclineDTO> list = new List<ReceiptDetailDeclineDTO>();
            list.Add(new ReceiptDetailDeclineDTO() { Qty = receivedQty, LineId = lineId });
            service.DisabledAutoCommit();
            service.Decline(receiptId, lineId, list);
            receiptDetail.DAMAGE_REASON_SC = damageReasonSc;
            AutoFillModelData(receiptDetail);
            _repo.Update(receiptDetail);

            // close order
            _unity.Resolve<ReceiptAppService>().CloseReceipt(receiptId, new List<decimal>() { lineId });
        }

        /// <summary>
        /// Resolves all shared collaborators from the work context once, for the lifetime of this
        /// instance.
        /// </summary>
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
        /// Moves a SKU's stock from one location to another. It filters inventory by owners,
        /// location and optional lot, validates the quantity, and then creates one confirmed move
        /// order per owner inside a single ReadCommitted transaction.
        /// </summary>
        public void WholeLocMove(string skuId, string loc, string toLoc, decimal moveQty, List<string> ownerIds, LotAttributeEditDTO lot)
        {
            // 生成移库单
            loc = loc.CoventLoc2DbValue(_unity);
            // Both location codes are converted to their database form before they are used in the
            // query and in the move details.
            toLoc = toLoc.CoventLoc2DbValue(_unity);

            var models = _repo.GetQueryableByQuery<vinventory>
                (p => ownerIds.Contains(p.OWNER_ID) && p.SKU_ID == skuId && p.LOC == loc && p.INV_QTY > 0, false);
            if (lot != null)
            {
                var settings = new QueryModel();
                List<ConditionItem> conbin = CommonMethod.BuildConditionItemListByLotAttribute(lot);
                settings.Items.AddRange(conbin);
                models = models.Where(settings, "");
            }
            var invList = models.ToList<vinventory>();
            CheckExists(invList);
            CheckMoveQty(invList, moveQty);

            // Inventory is grouped by owner, and each owner with available stock gets its own move
            // order.
            var invDic = invList.GroupBy(p => p.OWNER_ID).ToDictionary(k => k.Key, v => v.ToList<vinventory>());
            cacheOwnerInfo.AddOwners(invDic.Keys.ToArray(), false);


            var invMoveService = _unity.Resolve<InvMoveService>();
            var tran = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted);
            try
            {
                foreach (var itemOnwer in invDic)
                {
                    // Rows with no available quantity are skipped. An owner left with no rows gets
                    // no order.
                    var invs = itemOnwer.Value.Where(p => p.AVAILABLE_QTY > 0).ToList();
                    if (invs.Any())
                    {
                        // Save InvMove
                        var invMove = BuildInvMoveEditDto(itemOnwer.Key);
                        AutoFillModelData(invMove);
                        // The status built as New is overridden to Confirmed before the header is
                        // set on the move service.
                        invMove.MOVE_STATUS_SC = InvMoveStatus.Confirmed;
                        invMoveService.SetData(invMove, true);

                        // save details
                        var invMoveDetailList = BuildInvMoveDetailEditDto(itemOnwer.Key, invs, invMoveService.Order?.MOVE_ID, toLoc, ref moveQty);
                        invMoveDetailList.ForEach(p => p.MOVE_STATUS_SC = InvMoveStatus.Confirmed);
                        var syncResult = invMoveService.AddDetails(invMoveDetailList);
                        if (syncResult != null)
                        {
                            // Any detail result marked "N" aborts with the first error message.
                            // The catch block then rolls back every owner's work.
                            if (syncResult.Any(p => p.IS_OK == "N"))
                            {
                                throw new BusinessException(C.R(syncResult.FirstOrDefault(p => p.IS_OK == "N")?.ERROR_MSG));
                            }
                        }

                        invMoveService.AddComplatedDetails(false);
                        // Commits each owner's changes inside the open transaction. Nothing is
                        // final until the transaction commit after the loop.
                        _unitofWork.Commit(true);
                    }
                }

                tran.Commit();
            }
            catch (Exception ex)
            {
                // Errors raised while resetting or rolling back are only logged at debug level, so
                // the original exception is the one rethrown.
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
                // The transaction is disposed on every path, including after a rollback.
                if (tran != null)
                {
                    tran.Dispose();
                }
            }
        }
    }
}
