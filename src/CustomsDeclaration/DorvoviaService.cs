/*
 * Runs the lending, lending-confirm and return flows of inventory transfer orders. It also handles
 * quality-check confirmation, the outsourced return flow, a receipt priority check, and the
 * cancel-and-split and pick-split steps of partly shipped shipping orders. Most public methods
 * share one shape: lock the order (and often its lines) under an action name with a 300000 ms
 * expiry and the current warehouse id, then open a ReadCommitted transaction or suppress
 * intermediate commits through UnitOfWorkWrap.ProhibitCommit. They then load and validate the
 * detail rows, drive the shared invTransferServiceNew through Init, SetDetails or SetProcessData,
 * Allocate and Confirm, and finally commit. The lending confirmations also build a reverse
 * transfer order whose lines swap FROM_ and TO_ values. Because invTransferServiceNew is one
 * object reused by every method of an instance, each flow calls Init on it before feeding it data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.RoleManage.DTO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Tools;
using AllocationProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.AllocationProcessor;
using PickProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.PickProcessor;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 借出、归还相关业务
    /// </summary>
    public partial class DorvoviaService : BaseService, IDorvoviaService, IAppService
    {
        #region 屏蔽
        /// <summary>
        /// Container context; it resolves processors, caches and services, and it is the source of
        /// the warehouse id that CommonMethod.GetWhGid hands to every lock.
        /// </summary>
        private IWmsWorkContext _unity;
        /// <summary>
        /// Repository used for every read, update and delete here; reads mostly pass true as the
        /// second argument of GetByQuery.
        /// </summary>
        private CrudRepositoryBase _repo;
        /// <summary>
        /// DataContext
        /// </summary>
        private UnitOfWork<scmwmsContext> _unitofWork;
        /// <summary>
        /// 当前登录人信息
        /// </summary>
        private DTO_LOGIN_USER_INFO _user;
        /// <summary>
        /// 当前登录人信息
        /// </summary>
        private DTO_LOGIN_USER_INFO LoginUser => _user ?? (_user = UserContext.GetLoginUser());
        /// <summary>
        /// 事务
        /// </summary>
        private UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public DorvoviaService(IWmsWorkContext unity, CrudRepositoryBase repo, UnitOfWork<scmwmsContext> unitofWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
        {
            this._unity = unity;
            this._repo = repo;
            this._unitofWork = unitofWork;
            this.unitOfWorkWrap = unitOfWorkWrap;
            // Resolved once per instance, so every public method shares this service object and
            // must call Init with its own order before setting details or process data.
            this.invTransferServiceNew = unity.Resolve<InvTransferServiceNew>();
        }

        private CacheOwnerInfo cacheOwnerInfo;

        private IService.ISkuPackService skuPackService;

        /// <summary>
        /// 库存转移Service
        /// </summary>
        private InvInfoService invInfoService;
        /// <summary>
        /// 仓库
        /// </summary>
        private WHConfigQueryDTO _wh;

        private QueryModel _queryModel;
        /// <summary>
        /// DataContext
        /// </summary>
        public UnitOfWork<scmwmsContext> UnitOfWork => _unitofWork;

        /// <summary>
        /// The lending and shipping flows call ProhibitCommit, ResetCommit and Commit on this
        /// wrapper to control when pending changes are written.
        /// </summary>
        public UnitOfWorkWrap<scmwmsContext> UnitOfWorkWrap => unitOfWorkWrap;


        /// <summary>
        /// Shared transfer service that holds the current order, its details and its process data
        /// between the Init, Set*, Allocate, Confirm and Create calls of one flow.
        /// </summary>
        private InvTransferServiceNew invTransferServiceNew;

        #endregion

        #region 借出
        /// <summary>
        /// 借出做单(不涉及现场操作,可以直接生成配货记录,和优化锁)
        /// 广州如果没有匹配到原货位+唯一码库存,到其他货位有此自购品的库存,则自动分配，跟报表类似，可通过报表核对并进行考核
        /// 若没有匹配到（既不在原货位也不在其他货位）,不允许执行做单
        /// 规则明细：根据搜索条件+查找对应库存表的原货位+唯一码+货品2个字段与抛转条件货位+原始唯一码+货品2个字段相匹配的库存：
        /// 1.找的到，借出单抛出的 借出单货位+唯一码 保持不变；
        /// 2.找不到，系统自动修改抛转借出单货位为该自购品入库时写入WmsInv的原始货位，借出单唯一码 保持不变，优先匹配与原始唯一码相匹配抛出,如果没有则匹配非空库存（批次约束）
        /// </summary>
        /// <param name="transferId"></param>
        /// <param name="details"></param>
        public void BorrowConfirm(string transferId, List<InvTransferDetailEditDTO> details)
        {
            // Rejects the whole request before locking if any line lacks FROM_LOC, SKU_ID or
            // TO_LOT_ATTR02, or if two lines carry the same TO_LOT_ATTR02.
            CheckEmptys(details);

            // The lock key is this transfer plus every submitted line id; SaveBorrowDetail and
            // BorrowConfirmNew ask for a lock under the same "InvTransferAllocate" name.
            var orderDetailActions = new List<OrderDetailAction>
            {
                new OrderDetailAction
                {
                    OrderId = transferId,
                    LineIds = details.Select(n => n.LINE_ID).ToList()
                }
            };

            using (var quantumLockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(
                "InvTransferAllocate", orderDetailActions))
            {
                //设置锁表超时时间,默认30000毫秒
                quantumLockManager.SetExpireTime(300000);
                // Scopes the lock to the current warehouse; the same call precedes Lock in every
                // locked flow of the class.
                quantumLockManager.SetWhId(CommonMethod.GetWhGid(_unity));
                //锁定
                quantumLockManager.Lock();

                //开启事务
                var tran = _unitofWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
                // Everything from here to tran.Commit runs in one ReadCommitted transaction; any
                // exception rolls it back and is rethrown to the caller.
                try
                {
                    // Inventory is fetched for every owner in the set combined with every SKU in
                    // the set, not per submitted pair; later filters narrow it per line by
                    // OWNER_ID and SKU_ID.
                    var ownerIds = details.Select(p => p.OWNER_ID).Distinct().ToList();
                    var skuIds = details.Select(p => p.SKU_ID).Distinct().ToList();
                    var invs = _repo.GetByQuery<vinventory>(p => ownerIds.Contains(p.OWNER_ID) && skuIds.Contains(p.SKU_ID), true);
                    var lineIds = details.Select(p => p.LINE_ID).Distinct().ToList();
                    // Only lines of this transfer that are in Allocated status and whose LINE_ID
                    // was submitted are loaded; submitted lines in other statuses are simply not
                    // found.
                    var status = new List<int> { InvTransferStatus.Allocated };//只因为配货
                    var dbDetails = _repo.GetByQuery<inv_transfer_detail>(p => lineIds.Contains(p.LINE_ID) && p.TRANSFER_ID == transferId && status.Contains(p.TRANSFER_STATUS_SC), true);
                    // The code-uniqueness check runs on the full owner/SKU inventory list, before
                    // it is narrowed to the submitted locations.
                    CheckToLotAttr02Unique(details, invs, dbDetails);
                    var locIds = details.Select(p => p.FROM_LOC).Distinct().ToList();
                    // Keeps only stock at the submitted FROM_LOC values; each submitted line must
                    // then have a ZK08 row with INV_QTY > 0 for its owner, SKU and FROM_LOC, or
                    // the request fails.
                    var invsInDetail = invs.Where(p => locIds.Contains(p.LOC)).ToList();
                    CheckDetailsHasInv(details, invsInDetail);
                    // Throws when no Allocated line matched, so an empty dbDetails never reaches
                    // the loop below.
                    CheckDetailExists(dbDetails);
                    //需要修改转移数量和重新配货的DTO
                    var dtoDetails = new Dictionary<inv_transfer_detail, InvTransferDetailEditDTO>();
                    // Lines whose location is unchanged and whose code needs no new stock; they
                    // are confirmed as they stand.
                    var confirmDtos = new List<inv_transfer_detail>();

                    // Three outcomes per line. If FROM_LOC changed (A to B), the line is rebuilt.
                    // If the location is the same but the line had a FROM code "X" and the
                    // submitted code is "Y", it is rebuilt too. Otherwise, meaning the same
                    // location with an empty FROM code or an unchanged code, the line is confirmed
                    // directly.
                    foreach (var detail in dbDetails)
                    {
                        // First cannot fail here, because dbDetails was filtered to the submitted
                        // LINE_IDs.
                        var dtoItem = details.First(p => p.LINE_ID == detail.LINE_ID);
                        // TO_LOT_ATTR06 is copied onto every loaded line, including lines that are
                        // deleted and rebuilt further down.
                        detail.TO_LOT_ATTR06 = dtoItem.TO_LOT_ATTR06;
                        var invsAll = invs.Where(p => p.OWNER_ID == detail.OWNER_ID && p.SKU_ID == detail.SKU_ID)
                            .ToList();
                        // Throws if the line's new location or code has no ZK08 stock with
                        // positive available quantity that fits the rules in CheckInvs.
                        CheckInvs(detail, dtoItem, invsAll);
                        if (detail.FROM_LOC != dtoItem.FROM_LOC)//原货位修改
                        {
                            // The guard only matters if the same entity were reached twice; each
                            // loaded line is added at most once.
                            if (!dtoDetails.ContainsKey(detail))
                            {
                                dtoDetails.Add(detail, dtoItem);
                            }
                        }
                        else if (!string.IsNullOrEmpty(detail.FROM_LOT_ATTR02) && detail.TO_LOT_ATTR02 != dtoItem.TO_LOT_ATTR02)
                        {
                            if (!dtoDetails.ContainsKey(detail))
                            {
                                dtoDetails.Add(detail, dtoItem);
                            }
                        }
                        else
                        {
                            //修改和编辑的唯一码
                            if (detail.TO_LOT_ATTR02 != dtoItem.TO_LOT_ATTR02)
                            {
                                // An empty original code allows the submitted code to be written
                                // straight onto the allocated line, with no new allocation.
                                detail.TO_LOT_ATTR02 = dtoItem.TO_LOT_ATTR02;
                                AutoFillModelData(detail);
                                _repo.Update(detail);
                            }
                            confirmDtos.Add(detail);
                        }
                    }

                    // These two lists gather every confirmed line and pick row, from both paths,
                    // as input for the reverse order.
                    var processAllDetails = new List<inv_transfer_detail>();
                    var processAllPickDetails = new List<inv_transfer_pick_detail>();
                    // Loads the transfer header into the shared service; it is needed both for
                    // direct confirmation and for the header quantity update below.
                    invTransferServiceNew.Init(transferId);

                    //直通车
                    if (confirmDtos != null && confirmDtos.Any())
                    {
                        // The pick rows of the direct lines become the process data, so Confirm
                        // works on exactly what was picked for them.
                        invTransferServiceNew.SetDetails(confirmDtos);
                        var linePickIds = confirmDtos.Select(p => p.LINE_ID).ToList();
                        var pickDetails =
                            _repo.GetByQuery<inv_transfer_pick_detail>(
                                p => p.TRANSFER_ID == transferId && linePickIds.Contains(p.LINE_ID), true);
                        invTransferServiceNew.SetProcessData(pickDetails);
                        //确认做单
                        invTransferServiceNew.Confirm();
                        processAllPickDetails.AddRange(pickDetails);
                        processAllDetails.AddRange(confirmDtos);
                    }
                    //需要重新匹配库存的明细
                    if (dtoDetails != null && dtoDetails.Any())
                    {
                        //取消分配,处理掉原明细
                        CancelAllocate(transferId, dtoDetails.Keys.ToList());
                        //处理单头
                        invTransferServiceNew.Order.TOTAL_TRANSFER_QTY = CommonMethod.GetDecReduce(
                            invTransferServiceNew.Order.TOTAL_TRANSFER_QTY
                            , dtoDetails.Keys.ToList().Sum(p => p.TRANSFER_QTY));
                        // TOTAL_TRANSFER_QTY on the header has just been lowered by the removed
                        // lines' TRANSFER_QTY, e.g. 10 minus lines of 3 and 2 leaves 5, before the
                        // rebuilt lines are created.
                        AutoFillModelData(invTransferServiceNew.Order);
                        _repo.Update(invTransferServiceNew.Order);
                        //处理明细
                        foreach (var dbDetail in dtoDetails.Keys.ToList())
                        {
                            // The old rows are deleted after their allocation is cancelled, so the
                            // rebuilt DTOs can reuse their LINE_IDs.
                            _repo.Delete(dbDetail);
                        }
                        // The two-argument overload keeps each old LINE_ID and picks the stock row
                        // by submitted location and code, falling back to an uncoded row.
                        var dtos = OrigationTransferDetails(dtoDetails, invs);
                        // Re-initialises from the in-memory order object that was just changed,
                        // and ignores the status check so the lines can be created and allocated
                        // on an order that is already in progress.
                        invTransferServiceNew.Init(invTransferServiceNew.Order);
                        invTransferServiceNew.SetOptions(new InvTransferServiceOptions()
                        {
                            IsIgnoreStatusCheck = true
                        });
                        invTransferServiceNew.CreateDetails(dtos);
                        //分配
                        invTransferServiceNew.Allocate();
                        //确认做单
                        invTransferServiceNew.Confirm();
                        // After Allocate and Confirm, ProcessData and Details hold the rebuilt
                        // lines and their picks, which are added to the reverse-order input.
                        processAllPickDetails.AddRange(invTransferServiceNew.ProcessData);
                        processAllDetails.AddRange(invTransferServiceNew.Details);
                    }
                    //创建反向借出单
                    var order = invTransferServiceNew.Order;
                    // The reverse order gets transfer type "ZY02" and is built from all confirmed
                    // lines and their pick rows.
                    CreateReturnInvTransfer(order, processAllDetails, processAllPickDetails, "ZY02");

                    // Commit order: first the wrapper's pending work, then the unit of work, then
                    // the database transaction that wraps both.
                    UnitOfWorkWrap.Commit();
                    _unitofWork.Commit(true);
                    tran.Commit();
                }
                catch (Exception)
                {
                    // A failing rollback is only logged at debug level, so the bare throw below
                    // still surfaces the original exception.
                    try
                    {

                        tran.Rollback();
                    }
                    catch (Exception re)
                    {
                        LogEx.LogDebug(re.Message);
                    }
                    throw;
                }
                finally
                {
                    // Runs whether the body committed or rolled back.
                    tran.Dispose();
                }
            }

        }

        /// <summary>
        /// Throws one fixed message when the list is null or empty; it is used for both whole-SKU
        /// stock and location-filtered candidate rows.
        /// </summary>
        private void CheckInvExists(List<vinventory> invs)
        {
            if (invs == null || !invs.Any())
            {
                throw new BusinessException("未查询到符合条件的库存,请检查!".R());
            }
        }

        /// <summary>
        /// Two rules. There must be inventory for the owner/SKU, and no row may already hold the
        /// target code with a SKU_PROPERTY other than ZK08. Example: a row with code "U1" and a
        /// non-ZK08 property blocks a line that asks for "U1".
        /// </summary>
        private void CheckInvUniqueKeyExists(List<vinventory> invs, InvTransferDetailEditDTO detailDto)
        {
            if (invs == null || !invs.Any())
            {
                throw new BusinessException(("货主" + detailDto.OWNER_ID + "货品" + detailDto.SKU_ID + "库存不存在,请检查!").R());
            }

            if (invs.FirstOrDefault(p =>
                    p.OWNER_ID == detailDto.OWNER_ID && p.SKU_ID == detailDto.SKU_ID &&
                    p.LOT_ATTR02 == detailDto.TO_LOT_ATTR02 && p.SKU_PROPERTY != "ZK08") != null)
            {
                throw new BusinessException(("货主" + detailDto.OWNER_ID + "货品" + detailDto.SKU_ID + "唯一码" +
                                      detailDto.TO_LOT_ATTR02 + "在库外作业,请检查!").R());
            }
        }

        /// <summary>
        /// A matched stock row is rejected when it is missing or its AVAILABLE_QTY is null; a zero
        /// quantity passes this overload.
        /// </summary>
        private void CheckInvExists(vinventory inv)
        {
            if (inv == null)
            {
                throw new BusinessException("未查询到符合条件的库存,请检查!".R());
            }

            if (!inv.AVAILABLE_QTY.HasValue)
            {
                throw new BusinessException("未查询到符合条件的库存,请检查!".R());
            }
        }

        /// <summary>
        /// Validates one line against the owner/SKU stock before BorrowConfirm chooses between
        /// direct confirmation and rebuilding.
        /// </summary>
        private void CheckInvs(inv_transfer_detail detail, InvTransferDetailEditDTO dto, List<vinventory> invs)
        {
            // Same location: an unchanged code or an empty original code needs no stock check.
            // Otherwise the location must hold an uncoded ZK08 row with positive available
            // quantity.
            if (detail.FROM_LOC == dto.FROM_LOC)
            {
                if (detail.FROM_LOT_ATTR02 == dto.TO_LOT_ATTR02)
                {
                    return;
                }

                if (string.IsNullOrEmpty(detail.FROM_LOT_ATTR02))
                {
                    return;
                }

                //获取空库存
                //只限制 在库 非空库存数量大于0
                var detailInvs = (from inv in invs
                                  where inv.OWNER_ID == detail.OWNER_ID &&
                                        inv.SKU_ID == detail.SKU_ID &&
                                        inv.LOC == detail.FROM_LOC &&
                                        inv.SKU_PROPERTY == "ZK08" &&
                                        inv.AVAILABLE_QTY > 0 &&
                                        string.IsNullOrEmpty(inv.LOT_ATTR02)
                                  select inv).ToList();
                // Throws when no such uncoded row exists at the original location.
                CheckInvExists(detailInvs);

                return;
            }

            // Location changed: it first looks at the new location for a ZK08 row carrying the
            // submitted code with positive available quantity.
            var waitSelectInvs = (from inv in invs
                                  where inv.OWNER_ID == detail.OWNER_ID &&
                                        inv.SKU_ID == detail.SKU_ID &&
                                        inv.LOC == dto.FROM_LOC &&
                                        inv.SKU_PROPERTY == "ZK08" &&
                                        inv.AVAILABLE_QTY > 0 &&
                                        inv.LOT_ATTR02 == dto.TO_LOT_ATTR02
                                  select inv).ToList();

            // If nothing carries the submitted code, any uncoded ZK08 row with stock at the new
            // location is also accepted; only when both searches are empty does the check throw.
            if (waitSelectInvs == null || !waitSelectInvs.Any())
            {
                //判断是否存在空库存
                waitSelectInvs = (from inv in invs
                                  where inv.OWNER_ID == detail.OWNER_ID &&
                                        inv.SKU_ID == detail.SKU_ID &&
                                        inv.LOC == dto.FROM_LOC &&
                                        inv.SKU_PROPERTY == "ZK08" &&
                                        inv.AVAILABLE_QTY > 0 &&
                                        string.IsNullOrEmpty(inv.LOT_ATTR02)
                                  select inv).ToList();

            }

            CheckInvExists(waitSelectInvs);
        }

        /// <summary>
        /// 根据库存明细生成借出单的明细
        /// </summary>
        /// <param name="dtoList"></param>
        /// <param name="invs">货位上的库存</param>
        /// <returns></returns>
        private List<InvTransferDetailEditDTO> OrigationTransferDetails(List<InvTransferDetailEditDTO> dtoList
            , List<vinventory> invs, string transferId, List<vinventory> invsAll)
        {


            var result = new List<InvTransferDetailEditDTO>();

            var lineId = _repo.GetQueryableByQuery<inv_transfer_detail>(q => q.TRANSFER_ID == transferId)
                .Select(n => n.LINE_ID).OrderByDescending(n => n).FirstOrDefault() + 1;


            // One new line per submitted DTO, with the TRANSFER_QTY, owner, SKU and FROM_LOC taken
            // from that DTO.
            foreach (var detailDto in dtoList)
            {
                var dto = new InvTransferDetailEditDTO();
                dto.TRANSFER_ID = transferId;
                dto.LINE_ID = lineId++;
                dto.OWNER_ID = detailDto.OWNER_ID;
                dto.SKU_OWNER_ID = detailDto.SKU_OWNER_ID;
                dto.SKU_ID = detailDto.SKU_ID;
                dto.TRANSFER_QTY = detailDto.TRANSFER_QTY;
                dto.FROM_LOC = detailDto.FROM_LOC;

                // Stock choice at the submitted location: first a ZK08 row with positive available
                // quantity carrying the submitted code, otherwise such a row with an empty code.
                var inv = invs.FirstOrDefault(p =>
                    p.OWNER_ID == detailDto.OWNER_ID && p.SKU_ID == detailDto.SKU_ID && p.LOC == detailDto.FROM_LOC &&
                    p.SKU_PROPERTY == "ZK08" && p.AVAILABLE_QTY > 0 && p.LOT_ATTR02 == detailDto.TO_LOT_ATTR02);

                if (inv == null)
                {
                    inv = invs.FirstOrDefault(p => p.OWNER_ID == detailDto.OWNER_ID
                        && p.SKU_ID == detailDto.SKU_ID
                        && p.LOC == detailDto.FROM_LOC
                        && p.SKU_PROPERTY == "ZK08"
                        && p.AVAILABLE_QTY > 0
                        && string.IsNullOrEmpty(p.LOT_ATTR02));
                }

                //校验是否存在唯一码库存
                CheckInvUniqueKeyExists(invsAll, detailDto);

                //校验库存存在
                CheckInvExists(inv);

                // The inventory checks above throw before a null row gets here. FROM_ property and
                // code come from the chosen stock row, and TO_LOC equals FROM_LOC, so the line
                // changes property and code without moving location.
                dto.FROM_SKU_PROPERTY = inv?.SKU_PROPERTY;
                dto.FROM_LOT_ATTR02 = inv?.LOT_ATTR02;
                dto.TO_LOC = detailDto.FROM_LOC;
                dto.TO_SKU_PROPERTY = detailDto.TO_SKU_PROPERTY;
                dto.TO_LOT_ATTR02 = detailDto.TO_LOT_ATTR02;
                dto.TO_LOT_ATTR06 = detailDto.TO_LOT_ATTR06;
                dto.TRD_UDF6 = detailDto.TRD_UDF6;
                result.Add(dto);
            }
            return result;
        }

        /// <summary>
        /// 根据库存明细+提交的明细，生成借出单的明细
        /// </summary>
        /// <param name="detailDic"></param>
        /// <param name="invs"></param>
        /// <returns></returns>
        private List<InvTransferDetailEditDTO> OrigationTransferDetails(Dictionary<inv_transfer_detail, InvTransferDetailEditDTO> detailDic
            , List<vinventory> invs)
        {
            // Unlike the four-argument overload, this one performs no stock checks; BorrowConfirm
            // ran CheckInvs on these lines beforehand.
            var result = new List<InvTransferDetailEditDTO>();
            foreach (var dic in detailDic)
            {
                var dto = new InvTransferDetailEditDTO();
                var detail = dic.Key;
                var detailDto = dic.Value;
                // Reuses the deleted row's LINE_ID; owner, SKU and SKU owner come from the stored
                // row, while quantity and location come from the submitted DTO.
                dto.LINE_ID = detail.LINE_ID;
                dto.OWNER_ID = detail.OWNER_ID;
                dto.SKU_OWNER_ID = detail.SKU_OWNER_ID;
                dto.SKU_ID = detail.SKU_ID;
                dto.TRANSFER_QTY = detailDto.TRANSFER_QTY;
                dto.FROM_LOC = detailDto.FROM_LOC;

                var inv = invs.FirstOrDefault(p =>
                    p.OWNER_ID == detail.OWNER_ID && p.SKU_ID == detail.SKU_ID &&
                    p.LOC == detailDto.FROM_LOC
                    && p.SKU_PROPERTY == "ZK08"
                    && p.AVAILABLE_QTY > 0
                    && p.LOT_ATTR02 == detailDto.TO_LOT_ATTR02);

                // Same fallback as above: an uncoded ZK08 row with stock at the submitted
                // location. If none is found, the FROM_ property and code stay null through the
                // null-conditional reads.
                if (inv == null)
                {
                    inv = invs.FirstOrDefault(p => p.OWNER_ID == detail.OWNER_ID && p.SKU_ID == detail.SKU_ID && p.LOC == detailDto.FROM_LOC
                    && p.SKU_PROPERTY == "ZK08"
                    && p.AVAILABLE_QTY > 0
                    && string.IsNullOrEmpty(p.LOT_ATTR02));
                }

                // FROM_ values come from the stock row, and TO_LOC, TO_SKU_PROPERTY, the codes and
                // TRD_UDF6 come from the DTO.
                dto.FROM_SKU_PROPERTY = inv?.SKU_PROPERTY;
                dto.FROM_LOT_ATTR02 = inv?.LOT_ATTR02;
                dto.TO_LOC = detailDto.FROM_LOC;
                dto.TO_SKU_PROPERTY = detailDto.TO_SKU_PROPERTY;
                dto.TO_LOT_ATTR02 = detailDto.TO_LOT_ATTR02;
                dto.TO_LOT_ATTR06 = detailDto.TO_LOT_ATTR06;
                dto.TRD_UDF6 = detailDto.TRD_UDF6;
                result.Add(dto);
            }

            return result;
        }


        /// <summary>
        /// 校验明细的借出唯一码是否全局唯一
        /// </summary>
        /// <param name="details"></param>
        /// <param name="invList"></param>
        /// <param name="dbDetails"></param>
        private void CheckToLotAttr02Unique(List<InvTransferDetailEditDTO> details, List<vinventory> invList, List<inv_transfer_detail> dbDetails)
        {
            // The owner is taken from the first submitted line only, and the database queries
            // below filter on that single owner.
            var skuIdList = details.Select(d => d.SKU_ID).Distinct().ToList();
            var toLotAttr02List = details.Select(d => d.TO_LOT_ATTR02).Distinct().ToList();
            var ownerId = details.FirstOrDefault()?.OWNER_ID;

            //找出相应的库存
            var invs = new List<vinventory>();
            // A non-empty inventory list is filtered in memory to rows whose code is one of the
            // submitted codes; otherwise the same rows are queried from the database for the first
            // line's owner.
            if (invList != null && invList.Any())
            {
                invs = invList.Where(p => !string.IsNullOrEmpty(p.LOT_ATTR02) && toLotAttr02List.Contains(p.LOT_ATTR02)).ToList();
            }
            else
            {
                invs = _repo.GetByQuery<vinventory>(p =>
                    skuIdList.Contains(p.SKU_ID) && toLotAttr02List.Contains(p.LOT_ATTR02) && ownerId == p.OWNER_ID, true);
            }

            var existSkuIds = new List<string>();

            // Transfer lines in status 10 or 20, on any transfer including this one, count as
            // existing holders of a code.
            var halfStatus = new List<int>() { 10, 20 };

            //出库单和借出单，且出库单状态需要大于1，小于4的，都需要判断现有明细里是否存在
            var otherDetails = _repo.GetByQuery<inv_transfer_detail>(
                p => p.OWNER_ID == ownerId && skuIdList.Contains(p.SKU_ID) && toLotAttr02List.Contains(p.TO_LOT_ATTR02) && halfStatus.Contains(p.TRANSFER_STATUS_SC), true);//转移单
            // A line is reported when another held transfer line has the same owner, SKU and code.
            // Otherwise, with stock already carrying the code: a positive total available quantity
            // reports it when the stored FROM code equals the code or is empty, and a total of
            // zero or less reports it when the stored FROM code differs.
            foreach (var item in details)
            {
                if (otherDetails.FirstOrDefault(p =>
                        p.OWNER_ID == item.OWNER_ID && p.SKU_ID == item.SKU_ID &&
                        p.TO_LOT_ATTR02 == item.TO_LOT_ATTR02) != null)
                {
                    existSkuIds.Add(item.SKU_ID + "-" + item.TO_LOT_ATTR02);
                    continue;
                }

                var waitSelectInv = invs.Where(p => p.SKU_ID == item.SKU_ID
                                                    && p.LOT_ATTR02 == item.TO_LOT_ATTR02 &&
                                                    p.OWNER_ID == item.OWNER_ID);
                if (waitSelectInv != null && waitSelectInv.Any())
                {
                    // Looks up the stored line by LINE_ID; every submitted line is expected to be
                    // among dbDetails.
                    var needConfirmDetail = dbDetails.FirstOrDefault(p => p.LINE_ID == item.LINE_ID);
                    if (waitSelectInv.Sum(p => p.AVAILABLE_QTY) > 0)
                    {
                        if (needConfirmDetail.FROM_LOT_ATTR02 == item.TO_LOT_ATTR02 ||
                            string.IsNullOrEmpty(needConfirmDetail.FROM_LOT_ATTR02))
                        {
                            existSkuIds.Add(item.SKU_ID + "-" + item.TO_LOT_ATTR02);
                        }
                    }
                    else if (needConfirmDetail.FROM_LOT_ATTR02 != item.TO_LOT_ATTR02)
                    {
                        existSkuIds.Add(item.SKU_ID + "-" + item.TO_LOT_ATTR02);
                    }
                }
            }

            // Reports every conflicting "SKU-code" pair in one exception instead of stopping at
            // the first.
            if (existSkuIds != null && existSkuIds.Count > 0)
            {
                throw new BusinessException("UNIQUE_CODE".R() + "【" + existSkuIds.JoinStrings(",") + "】" + "DB_NAMES".R() +
                                            "已存在".R() + "!");
            }
        }

        /// <summary>
        /// 校验明细的借出唯一码是否全局唯一
        /// </summary>
        /// <param name="details"></param>
        /// <param name="transferId"></param>
        private void CheckToLotAttr02UniqueInOtherOrders(List<InvTransferDetailEditDTO> details, string transferId)
        {
            // Variant used by SaveBorrowDetail that separates holders on other transfers from
            // holders on this one, and lists every reason before throwing.
            var skuIdList = details.Select(d => d.SKU_ID).Distinct().ToList();
            var toLotAttr02List = details.Select(d => d.TO_LOT_ATTR02).Distinct().ToList();
            var ownerId = details.FirstOrDefault()?.OWNER_ID;

            var msgs = new List<string>();
            var halfStatus = new List<int>() { 10, 20 };

            //出库单和借出单，且出库单状态需要大于1，小于4的，都需要判断现有明细里是否存在
            var otherDetails = _repo.GetByQuery<inv_transfer_detail>(
                p => p.OWNER_ID == ownerId && skuIdList.Contains(p.SKU_ID) && toLotAttr02List.Contains(p.TO_LOT_ATTR02) && halfStatus.Contains(p.TRANSFER_STATUS_SC), true);//转移单
            // Rows found in status 10 or 20 are split into those on other transfers and those on
            // the current transfer.
            var otherOrderDetails = otherDetails.Where(p => p.TRANSFER_ID != transferId).ToList();
            var currentOrderDetails = otherDetails.Where(p => p.TRANSFER_ID == transferId).ToList();

            // A code held on another transfer is always reported. On this transfer it is reported
            // when the holder is at the same FROM_LOC and already has TRD_UDF6 set (already
            // flagged), or when the holder is at a different FROM_LOC.
            foreach (var item in details)
            {
                var otherOrderDetail = otherOrderDetails.FirstOrDefault(p => p.OWNER_ID == item.OWNER_ID && p.SKU_ID == item.SKU_ID && p.TO_LOT_ATTR02 == item.TO_LOT_ATTR02);
                if (otherOrderDetail != null)
                {
                    msgs.Add("唯一码在其他单据中已存在" + otherOrderDetail.TRANSFER_ID + "-" + item.SKU_ID + "-" + item.TO_LOT_ATTR02);
                    continue;
                }

                var currentOrderDetail = currentOrderDetails.FirstOrDefault(p => p.OWNER_ID == item.OWNER_ID && p.SKU_ID == item.SKU_ID && p.TO_LOT_ATTR02 == item.TO_LOT_ATTR02);
                if (currentOrderDetail != null)
                {
                    if (currentOrderDetail.FROM_LOC == item.FROM_LOC)
                    {
                        if (!string.IsNullOrEmpty(currentOrderDetail.TRD_UDF6))
                        {
                            msgs.Add("唯一码在当前单据中已经确认" + currentOrderDetail.TRANSFER_ID + "-" + item.SKU_ID + "-" + item.TO_LOT_ATTR02);
                        }
                    }
                    else
                    {
                        msgs.Add("唯一码在当前单据中数据不一致" + currentOrderDetail.TRANSFER_ID + "-" + item.SKU_ID + "-" + item.TO_LOT_ATTR02);
                    }
                }
            }

            // Throws once with all collected messages joined by commas.
            if (msgs != null && msgs.Count > 0)
            {
                throw new BusinessException("【" + msgs.JoinStrings(",") + "】,请检查！");
            }
        }

        /// <summary>
        /// 反向借出单
        /// </summary>
        /// <param name="order"></param>
        /// <param name="processAllDetails"></param>
        /// <param name="processAllPickDetails"></param>
        /// <param name="transferTypeSc"></param>
        private void CreateReturnInvTransfer(inv_transfer order, List<inv_transfer_detail> processAllDetails
            , List<inv_transfer_pick_detail> processAllPickDetails, string transferTypeSc)
        {
            // Creates the reverse header first and then its lines through the shared service, all
            // inside the caller's transaction or commit window.
            var returnDto = GenerateReturnInvTransfer(order, processAllDetails, processAllPickDetails, transferTypeSc);
            invTransferServiceNew.Create(returnDto);
            invTransferServiceNew.CreateDetails(returnDto.InvTransferDetails);
        }

        /// <summary>
        /// 生成反向借出单据
        /// </summary>
        /// <param name="order"></param>
        /// <param name="details"></param>
        /// <param name="picks"></param>
        /// <param name="transferTypeSc"></param>
        /// <returns></returns>
        private InvTransferEditDTO GenerateReturnInvTransfer(inv_transfer order, List<inv_transfer_detail> details, List<inv_transfer_pick_detail> picks
            , string transferTypeSc)
        {
            // Mode, reason and source are fixed values; the original TRANSFER_ID goes into
            // EXTERNAL_TRANSFER_ID, so order must not be null here.
            var dto = new InvTransferEditDTO();
            dto.TRANSFER_MODE_SC = "RFTransfer";
            dto.TRANSFER_TYPE_SC = transferTypeSc;
            dto.TRANSFER_REASON_SC = "Normal";
            dto.ORDER_FROM_SC = "FromManual";
            dto.EXTERNAL_TRANSFER_ID = order.TRANSFER_ID;
            dto.SKU_OWNER_ID = order?.SKU_OWNER_ID;
            dto.OWNER_ID = order?.OWNER_ID;
            dto.TR_UDF1 = order?.TR_UDF1;
            dto.TR_UDF2 = order?.TR_UDF2;
            dto.TR_UDF3 = order?.TR_UDF3;
            dto.TR_REMARK = order?.TR_REMARK;
            AutoFillModelData(dto);
            dto.InvTransferDetails = new List<InvTransferDetailEditDTO>();
            foreach (var item in details)
            {
                var detailDto = new InvTransferDetailEditDTO();
                // Copies the processed line, moves its TO_-prefixed values into the FROM_ fields,
                // then swaps location and SKU property explicitly. Example: a line from A to B
                // with property P1 to P2 becomes a reverse line from B to A with P2 to P1.
                detailDto.Extend(item);
                detailDto.ExtendPrefixToOtherPrefix(item, "TO_", "FROM_");
                detailDto.FROM_LOC = item.TO_LOC;
                detailDto.FROM_SKU_PROPERTY = item.TO_SKU_PROPERTY;
                detailDto.TO_LOC = item.FROM_LOC;
                detailDto.TO_SKU_PROPERTY = item.FROM_SKU_PROPERTY;
                // The first pick row with the same LINE_ID supplies the lot, LPN and case the
                // stock now sits in, so the reverse line starts from where the pick put it.
                var pickDetail = picks.FirstOrDefault(p => p.LINE_ID == item.LINE_ID);
                if (pickDetail != null)
                {
                    detailDto.FROM_LOT = pickDetail.TO_LOT;
                    detailDto.FROM_LPN_ID = pickDetail.TO_LPN_ID;
                    detailDto.FROM_CASE_ID = pickDetail.TO_CASE_ID;
                }
                // Allocated and confirmed quantities are reset and TO_LOT is cleared, so the
                // reverse line starts unallocated.
                detailDto.TRANSFER_ALLOCATED_QTY = 0;
                detailDto.TRANSFER_CONFIRM_QTY = 0;
                detailDto.TO_LOT = string.Empty;
                dto.InvTransferDetails.Add(detailDto);
            }

            return dto;
        }

        /// <summary>
        /// Shared guard; every flow that loads transfer lines throws here before touching the
        /// transfer service if nothing matched.
        /// </summary>
        private void CheckDetailExists(List<inv_transfer_detail> details)
        {
            if (details == null || !details.Any())
            {
                throw new BusinessException("未查询到符合条件的明细,请检查!".R());
            }
        }

        /// <summary>
        /// The checks run in order, and the first failing rule decides the message.
        /// </summary>
        private void CheckEmptys(List<InvTransferDetailEditDTO> details)
        {
            if (details.Any(p => string.IsNullOrEmpty(p.FROM_LOC)))
            {
                throw new BusinessException("借出货位不能为空,请检查!".R());
            }

            if (details.Any(p => string.IsNullOrEmpty(p.SKU_ID)))
            {
                throw new BusinessException("货位不能为空,请检查!".R());
            }

            if (details.Any(p => string.IsNullOrEmpty(p.TO_LOT_ATTR02)))
            {
                throw new BusinessException("唯一码不能为空,请检查!".R());
            }

            // Groups by code; two submitted lines with "U1" make a group of 2 and the request is
            // rejected.
            var dic = details.GroupBy(p => p.TO_LOT_ATTR02).ToDictionary(k => k.Key, v => v.ToList());
            if (dic.Any(p => p.Value.Count > 1))
            {
                throw new BusinessException("唯一码不能重复,请检查!".R());
            }
        }

        /// <summary>
        /// 校验货位上面是否存在无唯一码库存
        /// </summary>
        /// <param name="details"></param>
        /// <param name="invs"></param>
        private void CheckDetailsHasInv(List<InvTransferDetailEditDTO> details, List<vinventory> invs)
        {
            // Uses INV_QTY rather than AVAILABLE_QTY, so stock that exists at the location passes
            // even if all of it is already allocated elsewhere.
            var noInvLocs = new List<string>();
            foreach (var item in details)
            {
                if (invs.FirstOrDefault(p =>
                        p.LOC == item.FROM_LOC && p.OWNER_ID == item.OWNER_ID && p.SKU_ID == item.SKU_ID && p.SKU_PROPERTY == "ZK08" &&
                        p.INV_QTY > 0) == null)
                {
                    noInvLocs.Add(("货位" + item.FROM_LOC + "货品" + item.SKU_ID).R());
                }
            }

            // Every failing location/SKU pair is collected and reported together in one exception.
            if (noInvLocs != null && noInvLocs.Any())
            {
                throw new BusinessException((string.Join(",", noInvLocs) + "不存在非限制库存,不能执行借出,请检查!").R());
            }
        }

        #endregion

        /// <summary>
        /// 打磨借出
        /// 未查询到混合保存且已经确认的明细
        /// 只确认
        /// </summary>
        /// <param name="transferId"></param>
        /// <param name="details"></param>
        public void PolishingBorrowConfirm(string transferId, List<InvTransferDetailEditDTO> details)
        {
            // With no submitted lines, LineIds is null and the lock covers the order id alone.
            var orderDetailActions = new List<OrderDetailAction>
            {
                new OrderDetailAction
                {
                    OrderId = transferId,
                    LineIds = details == null || !details.Any() ? null : details.Select(n => n.LINE_ID).ToList()
                }
            };

            using (var quantumLockManager =
                FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("BorrowConfirm",
                    orderDetailActions))
            {
                //设置锁表超时时间,默认30000毫秒
                quantumLockManager.SetExpireTime(300000);
                quantumLockManager.SetWhId(CommonMethod.GetWhGid(_unity));
                //锁定
                quantumLockManager.Lock();

                //开启事务
                var tran = _unitofWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
                try
                {
                    // Lines that are already Confirmed or Closed are excluded; every other status
                    // is eligible.
                    var status = new List<int> { InvTransferStatus.Confirmed, InvTransferStatus.Closed };
                    //取出所有未确认的明细
                    var dbDetails = _repo.GetQueryableByQuery<inv_transfer_detail>(p =>
                        p.TRANSFER_ID == transferId && !status.Contains(p.TRANSFER_STATUS_SC));
                    //只有提交了明细,才验证
                    if (details != null && details.Any())
                    {
                        var lineIds = details.Select(p => p.LINE_ID).Distinct().ToList();
                        // Narrowing happens on the IQueryable, so a single query with both filters
                        // runs when the result is turned into a list.
                        dbDetails = dbDetails.Where(p => lineIds.Contains(p.LINE_ID));
                    }
                    var realDetails = dbDetails.ToList();
                    CheckDetailExists(realDetails);

                    // Confirms only; this flow builds no reverse order and performs no new
                    // allocation.
                    invTransferServiceNew.Init(transferId);
                    invTransferServiceNew.SetDetails(realDetails);
                    var linePickIds = realDetails.Select(p => p.LINE_ID).ToList();
                    var pickDetails =
                        _repo.GetByQuery<inv_transfer_pick_detail>(p =>
                            p.TRANSFER_ID == transferId && linePickIds.Contains(p.LINE_ID), true);
                    invTransferServiceNew.SetProcessData(pickDetails);
                    invTransferServiceNew.Confirm();


                    UnitOfWorkWrap.Commit();
                    _unitofWork.Commit(true);
                    tran.Commit();
                }
                catch (Exception)
                {
                    try
                    {

                        tran.Rollback();
                    }
                    catch (Exception re)
                    {
                        LogEx.LogDebug(re.Message);
                    }
                    throw;
                }
                finally
                {
                    tran.Dispose();
                }
            }
        }

        /// <summary>
        /// 借出归还
        /// </summary>
        /// <param name="transferId"></param>
        /// <param name="details"></param>
        /// <param name="processStatus">归还之后的状态
        ///12 => 部拣、
        ///20 => 部分确认、
        ///30 =>已确认
        /// </param>
        public void BorrowReturnConfirm(string transferId, List<InvTransferDetailEditDTO> details, int processStatus)
        {
            // Delegates with status and field list. Only TO_LOC, TO_SKU_PROPERTY, TRD_UDF3 and
            // TO_LOT_ATTR06 are taken from the submitted DTOs, and Confirm runs only when
            // processStatus is 30.
            InvTransferConfirm(transferId, details, UpdateTransferDetails, processStatus, "TO_LOC", "TO_SKU_PROPERTY", "TRD_UDF3", "TO_LOT_ATTR06");
        }

        /// <summary>
        /// 只修改归还货位
        /// </summary>
        /// <param name="details"></param>
        /// <param name="dtoDetails"></param>
        private void UpdateTransferDetailToLoc(List<inv_transfer_detail> details, List<InvTransferDetailEditDTO> dtoDetails)
        {
            // A stored line with no submitted DTO of the same LINE_ID keeps its TO_LOC and is not
            // updated.
            foreach (var item in details)
            {
                var dtoItem = dtoDetails.FirstOrDefault(p => p.LINE_ID == item.LINE_ID);
                if (dtoItem != null)
                {
                    item.TO_LOC = dtoItem.TO_LOC;
                    AutoFillModelData(item);
                    _repo.Update(item);
                }
            }
        }

        /// <summary>
        /// Builds, for each stored line that has a submitted DTO, the quantity to confirm now; a
        /// null TRANSFER_CONFIRM_QTY counts as 0.
        /// </summary>
        private Dictionary<inv_transfer_detail, decimal> GenerateProcessData(List<inv_transfer_detail> details,
            List<InvTransferDetailEditDTO> dtoDetails)
        {
            var dic = new Dictionary<inv_transfer_detail, decimal>();
            foreach (var item in details)
            {
                var dtoItem = dtoDetails.FirstOrDefault(p => p.LINE_ID == item.LINE_ID);
                if (dtoItem != null)
                {
                    // The waiting quantity is derived by CommonMethod.GetDecReduce from
                    // TRANSFER_QTY, TRANSFER_ALLOCATED_QTY and TRANSFER_CONFIRM_QTY, and the
                    // requested quantity may not exceed it.
                    CheckConfirmQty(CommonMethod.GetDecReduce(item.TRANSFER_QTY, item.TRANSFER_ALLOCATED_QTY, item.TRANSFER_CONFIRM_QTY), dtoItem.TRANSFER_CONFIRM_QTY.GetValueOrDefault(), item.LINE_ID);
                    // Keys are the entity instances; the else branch adds quantities only if the
                    // same entity were enumerated twice.
                    if (!dic.ContainsKey(item))
                    {
                        dic.Add(item, dtoItem.TRANSFER_CONFIRM_QTY.GetValueOrDefault());
                    }
                    else
                    {
                        dic[item] = CommonMethod.GetDecPlus(dic[item], dtoItem.TRANSFER_CONFIRM_QTY.GetValueOrDefault());
                    }
                }
            }

            return dic;
        }

        /// <summary>
        /// Example: with 5 waiting, a confirm quantity of 5 passes and 6 throws, and the message
        /// names the line.
        /// </summary>
        private void CheckConfirmQty(decimal waitConfirmQty, decimal confirmQty, decimal lineId)
        {
            if (waitConfirmQty < confirmQty)
            {
                throw new BusinessException($"行号{lineId}本次确认数量{confirmQty}大于待确认数量{waitConfirmQty},请检查!".R());
            }
        }

        /// <summary>
        /// 质检确认
        /// 1.各种盘点的
        /// 2.其它入库(广州所有入库都走)
        /// </summary>
        /// <param name="transferId"></param>
        /// <param name="details"></param>
        public void QcConfirm(string transferId, List<InvTransferDetailEditDTO> details)
        {
            // Same lock and transaction shape as the other confirmations, under the "QcConfirm"
            // name.
            var orderDetailActions = new List<OrderDetailAction>
            {
                new OrderDetailAction
                {
                    OrderId = transferId,
                    LineIds = details == null || !details.Any() ? null : details.Select(n => n.LINE_ID).ToList()
                }
            };

            using (var quantumLockManager =
                FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("QcConfirm",
                    orderDetailActions))
            {
                //设置锁表超时时间,默认30000毫秒
                quantumLockManager.SetExpireTime(300000);
                quantumLockManager.SetWhId(CommonMethod.GetWhGid(_unity));
                //锁定
                quantumLockManager.Lock();

                //开启事务
                var tran = _unitofWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
                try
                {
                    var status = new List<int> { InvTransferStatus.Confirmed, InvTransferStatus.Closed };
                    //取出所有未确认的明细
                    var dbDetails = _repo.GetQueryableByQuery<inv_transfer_detail>(p =>
                        p.TRANSFER_ID == transferId && !status.Contains(p.TRANSFER_STATUS_SC));
                    //只有提交了明细,才验证
                    if (details != null && details.Any())
                    {
                        var lineIds = details.Select(p => p.LINE_ID).Distinct().ToList();
                        dbDetails = dbDetails.Where(p => lineIds.Contains(p.LINE_ID));
                    }
                    var updateDetails = dbDetails.ToList();
                    CheckDetailExists(updateDetails);
                    //先修改完货位明细了
                    UpdateTransferDetailToLoc(updateDetails, details);
                    _unitofWork.Commit(true);

                    // The quantity map, not the full lines, is handed to the service, so Allocate
                    // and Confirm work on the submitted confirm quantities.
                    var processDetails = GenerateProcessData(updateDetails, details);
                    invTransferServiceNew.Init(transferId);
                    invTransferServiceNew.SetDetails(processDetails);
                    invTransferServiceNew.Allocate();
                    invTransferServiceNew.Confirm();

                    UnitOfWorkWrap.Commit();
                    _unitofWork.Commit(true);
                    tran.Commit();

                }
                catch (Exception)
                {
                    try
                    {

                        tran.Rollback();
                    }
                    catch (Exception re)
                    {
                        LogEx.LogDebug(re.Message);
                    }
                    throw;
                }
                finally
                {
                    tran.Dispose();
                }
            }
        }

        /// <summary>
        /// 打磨归还
        /// </summary>
        /// <param name="transferId"></param>
        /// <param name="details"></param>
        public void PolishingReturnConfirm(string transferId, List<InvTransferDetailEditDTO> details)
        {
            // Fixed status 30 means this flow always confirms after allocating; TO_LOC,
            // TO_SKU_PROPERTY and TO_LOT_ATTR03 are taken from the DTOs.
            InvTransferConfirm(transferId, details, UpdateTransferDetails, 30, "TO_LOC", "TO_SKU_PROPERTY", "TO_LOT_ATTR03");
        }

        /// <summary>
        /// Matches DTOs to stored lines by LINE_ID, passes the caller's field list as includeFields
        /// to Extend, and queues an update only when isUpdate is true.
        /// </summary>
        private void UpdateTransferDetails(List<inv_transfer_detail> details,
            List<InvTransferDetailEditDTO> dtoDetails, bool isUpdate = true, params string[] updateFileds)
        {
            foreach (var item in details)
            {
                var dtoItem = dtoDetails.FirstOrDefault(p => p.LINE_ID == item.LINE_ID);
                if (dtoItem != null)
                {
                    item.Extend(dtoItem, includeFields: updateFileds);
                    AutoFillModelData(item);
                    if (isUpdate)
                    {
                        _repo.Update(item);
                    }
                }
            }
        }

        /// <summary>
        /// Applies one DTO's values, limited to the given fields, to every line in the list, and
        /// does nothing when the DTO is null.
        /// </summary>
        private void UpdateTransferDetails(List<inv_transfer_detail> details,
            InvTransferDetailEditDTO dtoDetail, params string[] updateFileds)
        {
            if (dtoDetail != null)
            {
                foreach (var item in details)
                {
                    item.Extend(dtoDetail, includeFields: updateFileds);
                    AutoFillModelData(item);
                    _repo.Update(item);
                }
            }
        }

        /// <summary>
        /// 借出归还,打磨归还
        /// </summary>
        /// <param name="transferId"></param>
        /// <param name="details"></param>
        /// <param name="func"></param>
        /// <param name="processStatus"></param>
        private void InvTransferConfirm(string transferId, List<InvTransferDetailEditDTO> details,
            Action<List<inv_transfer_detail>, List<InvTransferDetailEditDTO>, bool, string[]> func, int processStatus, params string[] updateFileds)
        {
            // Shared body of the two return flows and the outsourced return, all locked under the
            // same "BorrowConfirm" name.
            var orderDetailActions = new List<OrderDetailAction>
            {
                new OrderDetailAction
                {
                    OrderId = transferId,
                    LineIds = details == null || !details.Any() ? null : details.Select(n => n.LINE_ID).ToList()
                }
            };

            using (var quantumLockManager =
                FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("BorrowConfirm",
                    orderDetailActions))
            {
                //设置锁表超时时间,默认30000毫秒
                quantumLockManager.SetExpireTime(300000);
                quantumLockManager.SetWhId(CommonMethod.GetWhGid(_unity));
                //锁定
                quantumLockManager.Lock();

                //开启事务
                var tran = _unitofWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
                try
                {
                    // Only lines still in New status are processed; returns run against lines that
                    // have not been allocated yet.
                    var status = new List<int> { InvTransferStatus.New };
                    //取出所有新建的明细
                    var dbDetails = _repo.GetQueryableByQuery<inv_transfer_detail>(p =>
                        p.TRANSFER_ID == transferId && status.Contains(p.TRANSFER_STATUS_SC));
                    //只有提交了明细,才验证
                    if (details != null && details.Any())
                    {
                        var lineIds = details.Select(p => p.LINE_ID).Distinct().ToList();
                        dbDetails = dbDetails.Where(p => lineIds.Contains(p.LINE_ID));
                    }
                    var updateDetails = dbDetails.ToList();
                   // No matching New line means the request fails before anything is written.
                   CheckDetailExists(updateDetails);
                   // A null updater leaves the lines as stored; otherwise the submitted DTO fields
                   // are written onto them and queued for update.
                   if (func != null)
                   {
                       func(updateDetails, details,true, updateFileds);
                   }

                   // The field updates are saved before Init, so the service loads the updated
                   // rows within the same transaction.
                   _unitofWork.Commit(true);
                    invTransferServiceNew.Init(transferId);//这里主要为了保证事务的正确性
                    //准备刷新的数据
                    invTransferServiceNew.SetDetails(updateDetails);
                    invTransferServiceNew.Allocate();
                    // Any other processStatus, such as 12 or 20, stops after allocation and leaves
                    // confirmation for later.
                    if (processStatus == 30)
                    {
                        invTransferServiceNew.Confirm();
                    }

                    UnitOfWorkWrap.Commit();
                    _unitofWork.Commit(true);
                    tran.Commit();
                }
                catch (Exception)
                {
                    try
                    {

                        tran.Rollback();
                    }
                    catch (Exception re)
                    {
                        LogEx.LogDebug(re.Message);
                    }
                    throw;
                }
                finally
                {
                    tran.Dispose();
                }
            }
        }

        /// <summary>
        /// 优先入库校验
        /// 校验规则如下：
        /// 1.收货单单据类型不为Z009
        /// 2.收货单单据类型为Z009 且单头收货车间和明细的收货车间不一样；
        /// </summary>
        /// <param name="receivingType"></param>
        /// <param name="receiptIds"></param>
        /// <param name="lineIds"></param>
        public void InBoundPriorityCheck(ReceivingType receivingType, List<string> receiptIds, List<string> lineIds, string checkReceiptType)
        {
            // Receipts among receiptIds whose type differs from checkReceiptType are the ones
            // tested against open receipts of that type.
            var noZ009ReceiptIds = _repo.GetByQuery<receipt>(r => receiptIds.Contains(r.RECEIPT_ID)
                                                              && r.RECEIPT_TYPE_SC != checkReceiptType, true).Select(r => r.RECEIPT_ID).ToList();

            var noZ009ReceiptDetail = new List<dynamic>();
            // Builds the SKU/vendor pairs to test. ByOrder takes every line of the tested
            // receipts. ByUniqueCode pairs receiptIds[i] with lineIds[i], so both lists must line
            // up by index. ByCase and ByPallet take only the listed line ids. Any other mode
            // leaves the list empty and passes.
            switch (receivingType)
            {
                //按订单
                case ReceivingType.ByOrder:
                    noZ009ReceiptDetail = _repo.GetByQuery<receipt_detail>(rd => noZ009ReceiptIds.Contains(rd.RECEIPT_ID), true).Select(r => new
                    {
                        r.SKU_ID,
                        r.VENDOR_ID
                    }).ToList<dynamic>();
                    break;
                //按唯一码
                case ReceivingType.ByUniqueCode:
                    var lpns = _repo.GetByQuery<receipt_detail_lpn>(rd => noZ009ReceiptIds.Contains(rd.RECEIPT_ID), true);
                    for (int i = 0; i < receiptIds.Count; i++)
                    {
                        var lpn = lpns.FirstOrDefault(r => r.RECEIPT_ID == receiptIds[i] && r.LINE_ID == lineIds[i]);
                        if (lpn != null)
                        {
                            noZ009ReceiptDetail.Add(new
                            {
                                lpn.SKU_ID,
                                lpn.VENDOR_ID
                            });
                        }
                    }
                    break;
                //按供应商/箱
                case ReceivingType.ByCase:
                case ReceivingType.ByPallet:
                    noZ009ReceiptDetail = _repo.GetByQuery<receipt_detail>(rd => noZ009ReceiptIds.Contains(rd.RECEIPT_ID) && lineIds.Contains(rd.LINE_ID.ToString()), true).Select(r => new
                    {
                        r.SKU_ID,
                        r.VENDOR_ID
                    }).ToList<dynamic>();
                    break;
            }

            //入库类型为唯一码的入库单，在PDA点击入库-按唯一码入库查询时，只能搜索到收货车间和它一样的记录，当入库单类型为Z009，就不受此收货车间限制。
            var z009ReceiptIds = _repo.GetByQuery<receipt>(rz => rz.RECEIPT_TYPE_SC == checkReceiptType && rz.RECEIPT_STATUS_SC < 40, true).Select(r => r.RECEIPT_ID).ToList();
            var z009ReceiptDetail = _repo.GetByQuery<receipt_detail>(rd => z009ReceiptIds.Contains(rd.RECEIPT_ID), true);
            var errorSku = new List<string>();

            //匿名类型通过dynamic访问
            if (noZ009ReceiptDetail != null && noZ009ReceiptDetail.Count > 0)
            {
                // A SKU is reported once when an open check-type receipt line has the same vendor
                // and SKU. Example: vendor V with SKU S on both an ordinary receipt and an open
                // check-type receipt blocks S.
                noZ009ReceiptDetail.ForEach(rd =>
                {
                    if (z009ReceiptDetail.FirstOrDefault(zrd => zrd.VENDOR_ID == rd.VENDOR_ID && zrd.SKU_ID == rd.SKU_ID) != null)
                    {
                        if (!errorSku.Contains(rd.SKU_ID))
                        {
                            errorSku.Add(rd.SKU_ID);
                        }
                    }
                });
            }

            // All blocked SKUs are joined with commas into one exception.
            if (errorSku != null && errorSku.Count > 0)
            {
                throw new BusinessException(errorSku.ToJoinString(',') + "存在退换货订单未操作，不允许操作其他的订单!");
            }
        }

        /// <summary>
        /// 委外归还
        /// </summary>
        /// <param name="transferId"></param>
        /// <param name="details"></param>
        /// <param name="updateFileds"></param>
        public void OutsourcingPolishingReturnConfirm(string transferId, List<InvTransferDetailEditDTO> details, string[] updateFileds)
        {
            // Confirms as well (status 30), but the caller decides which DTO fields are copied
            // onto the New lines.
            InvTransferConfirm(transferId, details, UpdateTransferDetails, 30, updateFileds);
        }

        /// <summary>
        /// 新增委外归还待质检明细
        /// 1.新增委外拣货的其它入库单明细，货主、货品、来源单号、来源明细号、产品自重、纸管、贸易物料名称（先抄打磨委外）
        /// </summary>
        /// <param name="transferId"></param>
        /// <param name="details"></param>
        /// <param name="updateFileds"></param>
        public void OutsourcingPolishingVendorAdd(string transferId, List<InvTransferDetailEditDTO> details, string[] updateFileds)
        {
            // Locked under "BorrowConfirm", like the return flows, so it cannot hold the lock at
            // the same time as them for the same keys.
            var orderDetailActions = new List<OrderDetailAction>
            {
                new OrderDetailAction
                {
                    OrderId = transferId,
                    LineIds = details == null || !details.Any() ? null : details.Select(n => n.LINE_ID).ToList()
                }
            };

            using (var quantumLockManager =
                FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("BorrowConfirm",
                    orderDetailActions))
            {
                //设置锁表超时时间,默认30000毫秒
                quantumLockManager.SetExpireTime(300000);
                quantumLockManager.SetWhId(CommonMethod.GetWhGid(_unity));
                //锁定
                quantumLockManager.Lock();

                //开启事务
                var tran = _unitofWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
                try
                {
                    var status = new List<int> { InvTransferStatus.Confirmed, InvTransferStatus.Closed };
                    //取出单据所有明细
                    var dbDetails = _repo.GetByQuery<inv_transfer_detail>(p =>
                        p.TRANSFER_ID == transferId, true);
                    var updateDetails = dbDetails.Where(p => !status.Contains(p.TRANSFER_STATUS_SC));
                    //只有提交了明细,才验证
                    if (details != null && details.Any())
                    {
                        var lineIds = details.Select(p => p.LINE_ID).Distinct().ToList();
                        updateDetails = updateDetails.Where(p => lineIds.Contains(p.LINE_ID));
                    }
                    var realDetails = updateDetails.ToList();
                    CheckDetailExists(realDetails);

                    //先修改明细
                    UpdateTransferDetails(realDetails, details ?? new List<InvTransferDetailEditDTO>(), true, updateFileds);

                    invTransferServiceNew.Init(transferId);
                    invTransferServiceNew.SetDetails(realDetails);
                    var linePickIds = realDetails.Select(p => p.LINE_ID).ToList();
                    var pickDetails =
                        _repo.GetByQuery<inv_transfer_pick_detail>(p =>
                            p.TRANSFER_ID == transferId && linePickIds.Contains(p.LINE_ID), true);
                    invTransferServiceNew.SetProcessData(pickDetails);
                    // Confirms the picked quantities of the eligible lines; the process data
                    // afterwards supplies lot, LPN and case for the reverse order.
                    invTransferServiceNew.Confirm();

                    var order = invTransferServiceNew.Order;
                    // Builds the reverse order from the confirmed lines, with its type chosen from
                    // the original order's type.
                    CreateOutsourcingPolishingReturnInvTransfer(order, realDetails, invTransferServiceNew.ProcessData);

                    UnitOfWorkWrap.Commit();
                    _unitofWork.Commit(true);
                    tran.Commit();
                }
                catch (Exception)
                {
                    try
                    {

                        tran.Rollback();
                    }
                    catch (Exception re)
                    {
                        LogEx.LogDebug(re.Message);
                    }
                    throw;
                }
                finally
                {
                    tran.Dispose();
                }
            }
        }

        private void CreateOutsourcingPolishingReturnInvTransfer(inv_transfer order, List<inv_transfer_detail> processAllDetails,
            List<inv_transfer_pick_detail> processPickDetails)
        {
            var returnDto = GenerateOutsourcingPolishingReturnInvTransfer(order, processAllDetails, processPickDetails);
            invTransferServiceNew.Create(returnDto);
            invTransferServiceNew.CreateDetails(returnDto.InvTransferDetails);
        }

        private InvTransferEditDTO GenerateOutsourcingPolishingReturnInvTransfer(inv_transfer order, List<inv_transfer_detail> details,
            List<inv_transfer_pick_detail> processPickDetails)
        {
            // The reverse type depends on the original TRANSFER_TYPE_SC, and both external order
            // ids of the original are carried over.
            var transferType = GenerateTransferType(order);
            var dto = new InvTransferEditDTO();
            dto.EXTERNAL_TRANSFER_ID = order.TRANSFER_ID;
            dto.EXTERNAL_TRANSFER_ID2 = order.EXTERNAL_TRANSFER_ID2;
            dto.TRANSFER_MODE_SC = "RFTransfer";
            dto.TRANSFER_TYPE_SC = transferType;
            dto.TRANSFER_REASON_SC = "Normal";
            dto.ORDER_FROM_SC = "FromManual";
            dto.OWNER_ID = order.OWNER_ID;
            dto.SKU_OWNER_ID = order.SKU_OWNER_ID;
            dto.TR_REMARK = order.TR_REMARK;
            // Copies the remaining TR_-prefixed header fields from the original order onto the new
            // header.
            dto.ExtendPrefixToOtherPrefix(order, "TR_", "TR_");  //多出来的自定义属性信息,以TR_开头
            AutoFillModelData(dto);
            dto.InvTransferDetails = new List<InvTransferDetailEditDTO>();
            //反转前后缀
            var dic = new Dictionary<string, string>
            {
                {"TO_", "FROM_"},
                {"FROM_", "TO_"}
            };
            foreach (var item in details)
            {
                var detailDto = new InvTransferDetailEditDTO();
                detailDto.ExtendPrefixToOtherPrefix(item, dic);
                detailDto.OWNER_ID = item.OWNER_ID;
                detailDto.PACK_ID = item.PACK_ID;
                detailDto.SKU_ID = item.SKU_ID;
                detailDto.SKU_NAME = item.SKU_NAME;
                detailDto.SKU_OWNER_ID = item.SKU_OWNER_ID;
                detailDto.TRANSFER_QTY = item.TRANSFER_QTY;
                // Unlike the other reverse builder, the allocated quantity is copied from the
                // original line instead of being reset to 0.
                detailDto.TRANSFER_ALLOCATED_QTY = item.TRANSFER_ALLOCATED_QTY;
                detailDto.PACK_QTY = item.PACK_QTY;

                // Every reverse line gets these fixed TO_LOT_ATTR03 and TO_SKU_PROPERTY values,
                // overriding what the prefix swap put there.
                detailDto.TO_LOT_ATTR03 = "委外归还待质检";
                detailDto.TO_SKU_PROPERTY = "质量检验";

                // When a pick row exists for the line, the lot, LPN and case the pick moved stock
                // into become the reverse line's source.
                var pickDetail = processPickDetails.FirstOrDefault(p => p.LINE_ID == item.LINE_ID);
                if (pickDetail != null)
                {
                    detailDto.FROM_LOT = pickDetail.TO_LOT;
                    detailDto.FROM_LPN_ID = pickDetail.TO_LPN_ID;
                    detailDto.FROM_CASE_ID = pickDetail.TO_CASE_ID;
                }

                AutoFillModelData(detailDto);
                dto.InvTransferDetails.Add(detailDto);
            }

            return dto;
        }

        /// <summary>
        /// 根据原单类型生成反向单据类型
        /// </summary>
        /// <param name="order"></param>
        /// <returns></returns>
        private string GenerateTransferType(inv_transfer order)
        {
            var transferTypeSc = string.Empty;
            //ZY05对应ZY08,ZY06对应ZY09,ZY07对应ZY10,其余为ZY02
            if (order.TRANSFER_TYPE_SC == "ZY05")
            {
                transferTypeSc = "ZY08";
            }
            else if (order.TRANSFER_TYPE_SC == "ZY06")
            {
                transferTypeSc = "ZY09";
            }
            else if (order.TRANSFER_TYPE_SC == "ZY07")
            {
                transferTypeSc = "ZY10";
            }
            else
            {
                // Any other type, including null, falls into this branch.
                transferTypeSc = "ZY02";
            }

            return transferTypeSc;
        }

        /// <summary>
        /// 根据外部订单号数据取消已分配或已拣货并且根据取消数量判断是否需要拆分行
        /// </summary>
        /// <param name="externalOrderId">外部订单号</param>
        /// <param name="externalOrderLineIds">外部订单行</param>
        public void CancelAllocationPickAndSplitDetails(string externalOrderId, List<decimal> externalOrderLineIds)
        {
            // The outer and inner catch blocks only rethrow, so errors reach the caller unchanged.
            try
            {

                //取消分配和拣货的时候需要锁，方便依次执行释放库存和拣货锁
                using (var quantumLockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("OrderCancelAllocationOrCancelPickup", externalOrderId))
                {
                    //设置锁表超时时间,默认30000毫秒
                    quantumLockManager.SetExpireTime(300000);
                    quantumLockManager.SetWhId(CommonMethod.GetWhGid(_unity));
                    //锁定
                    quantumLockManager.Lock();

                    //分配分区处理器，设置强制不重新加载明细数据、记录下本次分配中已存在的库存
                    var allocationProcessor = _unity.Resolve<AllocationProcessor>();
                    //拣货分区处理器，数据私有化
                    var pickProcessor = _unity.Resolve<PickProcessor>();
                    //缓存数据处理器
                    var cacheService = _unity.Resolve<CacheShippingOrderRelatedData>();
                    cacheService.IsNoTracking = false;

                    //设置处理器，设置数据私有化
                    InitProcess(pickProcessor, InitOptions());
                    InitProcess(allocationProcessor, new ShippingOrderAllocationOptions
                    { IsNotReloadDetail = true, IsRecordAlreadyAllocateInvs = true });

                    //获取主单
                    var order = _repo.Get<shipping_order>(s => s.EXTERNAL_ORDER_ID == externalOrderId);
                    //订单不存在或者状态不为部分发货时不处理
                    if (order == null || order.ORDER_STATUS_SC != OrderStatus.PartShipped)
                    {
                        // Only orders in PartShipped status are processed; a missing order and any
                        // other status both end here.
                        throw new Exception($"订单{externalOrderId}不存在或者状态不为部分发货状态，无需处理");
                    }

                    var orderId = order.SHIPPING_ORDER_ID;

                    //提前控制事务，后续调用的方法中都不允许事务提交，事务提交交由当前方法单独控制
                    UnitOfWorkWrap.ProhibitCommit();
                    // The commit prohibition set just before lasts until ResetCommit at the end,
                    // so every change below is saved in one Commit.
                    try
                    {
                        //维护缓存
                        cacheService.Fill(new List<string> { orderId }, new List<shipping_order> { order }, new List<shipping_process>(),
                            new List<shipping_process_list>(), new List<shipping_order_detail>(), new List<shipping_trade_partner>(), new List<shipping_transport>(), new List<shipping_udf>());

                        // Registers the order with the cache that the details and picks below are
                        // read from.
                        cacheService.Register(orderId);

                        var orderDetails = cacheService.GetAllDetails();

                        // Stops unless every detail status is one of PartShipped, Picked, Shipped
                        // or New.
                        CheckOrderDetails(externalOrderId, orderDetails);

                        //获取主单现存的最大行号
                        var maxLineId = orderDetails.Max(d => d.LINE_ID);

                        if (externalOrderLineIds != null && externalOrderLineIds.Any())
                        {
                            orderDetails = orderDetails.Where(s => externalOrderLineIds.Contains(s.EXTERNAL_LINE_ID.Value)).ToList();
                        }
                        // Only picks in Picked or PartShipped status are cancelled.
                        var statusWhere = new List<int> { OrderStatus.Picked, OrderStatus.PartShipped };

                        //取出拣货明细
                        var pickDetails = cacheService.GetPicks(s => orderDetails.Select(d => d.LINE_ID).Distinct().Contains(s.ORDER_LINE_ID ?? 0) && statusWhere.Contains(s.ORDER_STATUS_SC));

                        //存在拣货明细时取消拣货和分配并拆分行
                        if (pickDetails.Any())
                        {
                            // Converts PICKED_QTY through its string form; a value that fails to
                            // parse counts as 0.
                            var processDataDic = pickDetails.Where(p => statusWhere.Contains(p.ORDER_STATUS_SC)).ToDictionary(p => p, p => decimal.TryParse(p.PICKED_QTY.ToString(), out var v) ? v : 0M);
                            // Lines that have shipped something are the split candidates, and both
                            // their shipped and picked quantities are kept for the split.
                            var linesDataDic = orderDetails.Where(s => s.SHIPPED_QTY > 0
                            ).ToDictionary(d => d, d => new SplitOrderDetailDTO
                            {
                                SHIPPED_QTY = decimal.TryParse(d.SHIPPED_QTY.ToString(), out var v) ? v : 0,
                                PICKED_QTY = decimal.TryParse(d.PICKED_QTY.ToString(), out var v1) ? v1 : 0
                            });
                            //取消分配
                            if (processDataDic.Any())
                            {
                                // Pick cancellation runs before allocation cancellation, with the
                                // same pick-to-quantity map given to both processors.
                                pickProcessor.SetProcessData(processDataDic);
                                pickProcessor.Cancel(orderId);//取消拣货，并取消分配

                                allocationProcessor.SetProcessData(processDataDic);
                                allocationProcessor.Cancel(orderId);
                            }

                            //拆分行
                            foreach (var lineData in linesDataDic)
                            {
                                var detail = lineData.Key;
                                var lineDto = lineData.Value;
                                var shippedQty = lineDto.SHIPPED_QTY;
                                var pickQty = lineDto.PICKED_QTY;
                                // Only lines that both shipped and still had picked quantity are
                                // split, and each split takes the next line id.
                                if (shippedQty > 0 && pickQty > 0)
                                {
                                    maxLineId++;
                                    SplitOrderDetailAndCreatNewDetail(shippedQty, pickQty, detail, maxLineId);
                                }

                            }
                        }

                        // Lifts the prohibition and then writes the cancellations and split lines
                        // together.
                        UnitOfWorkWrap.ResetCommit();
                        UnitOfWorkWrap.Commit();
                    }
                    catch (Exception)
                    { 
                        throw ;
                    }
                }
            }
            catch (Exception)
            { 
                throw ;
            }
        }

        /// <summary>
        /// 拆分明细行并新建明细
        /// </summary>
        /// <param name="shippedQty"></param>
        /// <param name="pickQty"></param>
        /// <param name="detail"></param>
        /// <param name="lineId"></param>
        private void SplitOrderDetailAndCreatNewDetail(decimal shippedQty, decimal pickQty, shipping_order_detail detail, decimal lineId)
        {
            //对主单拆分行
            //修改数量
            detail.ORDER_QTY = shippedQty;
            // Example: a line ordered 10 with 6 shipped and 4 picked becomes a Shipped line of
            // quantity 6. The copy, made after these changes, is then reset to a New line of
            // quantity 4 with stock-up, allocated, picked and shipped quantities at 0.
            detail.PICKED_QTY = 0;
            detail.ORDER_STATUS_SC = OrderStatus.Shipped;//完成发货状态

            // The copy starts from the already changed line, so every field not reset below comes
            // from it.
            var newDetail = detail.Map<shipping_order_detail, shipping_order_detail>();

            newDetail.LINE_ID = lineId;
            newDetail.ORDER_STATUS_SC = OrderStatus.New;
            newDetail.ORDER_QTY = pickQty;
            newDetail.ORIGINAL_QTY = detail.ORIGINAL_QTY;
            newDetail.STOCKUP_QTY = 0;
            newDetail.ALLOCATED_QTY = 0;
            newDetail.PICKED_QTY = 0;
            newDetail.SHIPPED_QTY = 0;
            // The UDF and lot child rows are copied too and moved to the new line id, so the new
            // line has its own set of both.
            var newUdf = newDetail.shipping_detail_udf.Map<shipping_detail_udf, shipping_detail_udf>();
            newUdf.LINE_ID = lineId;
            var newLot = newDetail.shipping_detail_lot.Map<shipping_detail_lot, shipping_detail_lot>();
            newLot.LINE_ID = lineId;

            // Inserted through the wrapper while commits are prohibited, so they are saved by the
            // caller's final Commit.
            UnitOfWorkWrap.Insert(newDetail);
            UnitOfWorkWrap.Insert(newUdf);
            UnitOfWorkWrap.Insert(newLot);
        }

        /// <summary>
        /// 增加外部订单号的验证，存在不是分配或拣货的状态对应的订单明细
        /// </summary>
        /// <param name="externalOrderId"></param>
        /// <param name="shippingOrderDeatils"></param>
        private void CheckOrderDetails(string externalOrderId, List<shipping_order_detail> shippingOrderDeatils)
        {
            // Example: detail statuses {Picked, Shipped} pass; {Picked, Allocated} leave Allocated
            // after Except and throw.
            var checkStatus = new List<int> { OrderStatus.PartShipped, OrderStatus.Picked, OrderStatus.Shipped, OrderStatus.New };
            if (shippingOrderDeatils.Select(s => s.ORDER_STATUS_SC).Distinct().ToList().Except(checkStatus).Any())
            {
                throw new Exception($"订单{externalOrderId}对应明细除拣货、部分发货、发货状态之外，还包含其它状态明细，不允许处理");
            }
        }

        /// <summary>
        /// Each processor gets a CacheShippingOrderRelatedData resolved from _unity, its
        /// auto-commit disabled, the given options and the new update-order path.
        /// </summary>
        private void InitProcess(OutboundFlowAbstratorProcessor processor, ShippingOrderOptions options)
        {
            var cacheOrderData = _unity.Resolve<CacheShippingOrderRelatedData>();
            processor.DisabledAutoCommit();
            processor.SetRelatedData(cacheOrderData);
            processor.SetOptions(options);
            processor.IsUsedNewUpdateOrder = true;
        }

        /// <summary>
        /// 初始化出库数据的处理器
        /// </summary>
        /// <returns></returns>
        private ShippingOrderOptions InitOptions()
        {
            return new ShippingOrderOptions
            {
                IsNotReloadDetail = true,//不重新加载明细数据，修改出库数据后自动维护了缓存
                ProhibitUpdateOrder = false,//设置不禁止更新出库单
                IsExecuteDetailTimestamp = true,//设置处理明细的时间戳，仅供平台使用
                IsAutoCalcHasStockup = true,//设置自动计算出库单的BOM不齐套状态
                IsNoUsingSqlUpdatePick = true//不使用直接Sql脚本批量更新数量
            };
        }

        /// <summary>
        /// 获取拣货明细
        /// </summary>
        /// <param name="orderId"></param>
        /// <param name="lot"></param>
        /// <param name="splitQty"></param>
        /// <returns></returns>
        private string GetPick(string orderId, decimal lineId, LotAttributeDTO lot, decimal splitQty)
        {
            // Filters the pick view by the lot attributes, the order, the line, Picked status and
            // PICKED_QTY of at least splitQty.
            var queryModel = CommonMethod.BuildConditionItems(lot);
            var conditionList = new SearchParameters();
            if (queryModel != null)
            {
                conditionList.QueryModel = queryModel;//添加动态库存搜索条件
            }
            conditionList.QueryModel.Items.Add(new ConditionItem()
            {
                Field = "SHIPPING_ORDER_ID",
                Method = QueryMethod.Equal,
                Value = orderId
            });

            conditionList.QueryModel.Items.Add(new ConditionItem()
            {
                Field = "ORDER_LINE_ID",
                Method = QueryMethod.Equal,
                Value = lineId
            });

            conditionList.QueryModel.Items.Add(new ConditionItem()
            {
                Field = "ORDER_STATUS_SC",
                Method = QueryMethod.Equal,
                Value = OrderStatus.Picked
            });
            conditionList.QueryModel.Items.Add(new ConditionItem()
            {
                Field = "PICKED_QTY",
                Method = QueryMethod.GreaterThanEqual,
                Value = splitQty
            });

            // The async page query is awaited synchronously through Result.
            var pickDetails = _repo.GetByPageAsync<v_shipping_pick_list>(conditionList).Result.SafeToListAsync().Result;

            // Exactly one pick row must match: none and several both throw, so the split never has
            // to choose between rows.
            if (pickDetails == null || !pickDetails.Any())
            {
                throw new BusinessException("未找到对应的拣货明细");
            }

            if (pickDetails.Count > 1)
            {
                throw new BusinessException("找到多条拣货明细，不允许拆分");
            }

            return pickDetails.First().PICK_ID;
        }

        /// <summary>
        /// 检验订单明细存在且货品相同
        /// </summary>
        /// <param name="detail"></param>
        /// <param name="skuId"></param>
        private void CheckOrderDetail(shipping_order_detail detail, string skuId)
        {
            // The detail must exist and carry the requested SKU; otherwise the split stops before
            // any pick is looked up.
            if (detail == null)
            {
                throw new BusinessException("未找到出库明细数据");
            }
            if (detail.SKU_ID != skuId)
            {
                throw new BusinessException("未找到货品为" + skuId + "的出库明细数据");
            }
        }


        private List<InvTransferDetailEditDTO> OriginalInvTransferDetails(List<vinventory> invs, decimal transferQty)
        {
            // fromLinId stays 1, so each loop pass adds one line of quantity 1, and transferQty 3
            // yields three lines.
            var fromLinId = 1;
            var result = new List<InvTransferDetailEditDTO>();
            for (decimal i = 1; i <= transferQty; i++)
            {
                // Coded stock with available quantity is taken first, in code order, and uncoded
                // stock only when none is left, in location order.
                var inv = invs
                    .OrderBy(p => p.LOT_ATTR02)
                    .FirstOrDefault(p =>
                    p.AVAILABLE_QTY > 0 && !string.IsNullOrWhiteSpace(p.LOT_ATTR02));

                if (inv == null)
                {
                    inv = invs
                        .OrderBy(p => p.LOC)
                        .FirstOrDefault(p =>
                        p.AVAILABLE_QTY > 0 && string.IsNullOrWhiteSpace(p.LOT_ATTR02));
                }


                var dto = new InvTransferDetailEditDTO();
                dto.OWNER_ID = inv.OWNER_ID;
                dto.SKU_OWNER_ID = inv.SKU_OWNER_ID;
                dto.SKU_ID = inv.SKU_ID;
                dto.TRANSFER_QTY = fromLinId;
                dto.FROM_LOC = inv.LOC;
                dto.FROM_LOT = inv.LOT;
                dto.FROM_LPN_ID = inv.LPN_ID;
                dto.FROM_CASE_ID = inv.CASE_ID;
                dto.FROM_SKU_PROPERTY = inv.SKU_PROPERTY;
                dto.FROM_LOT_ATTR02 = inv.LOT_ATTR02;
                // Target property is "ZK02" at the same location, so stock changes property
                // without moving.
                dto.TO_SKU_PROPERTY = "ZK02";
                dto.TO_LOC = inv.LOC;
                // Lowers the chosen in-memory row's available quantity, so the next pass skips it
                // once it reaches 0. Example: codes A and B with 1 each plus uncoded stock at L
                // give lines from A, B, then L.
                inv.AVAILABLE_QTY = CommonMethod.GetDecReduce(inv.AVAILABLE_QTY, dto.TRANSFER_QTY);
                result.Add(dto);
            }

            return result;
        }

        private void CheckAvailableQty(decimal availableQty, decimal transferQty)
        {
            // Example: 5 available and 6 requested throws; 5 requested passes.
            if (transferQty > availableQty)
            {
                throw new BusinessException("借出数量大于可用库存量,请检查!".R());
            }
        }

        private void CheckInvTransferExists(inv_transfer invTransfer)
        {
            if (invTransfer == null)
            {
                throw new BusinessException("库存转移单不存在或已删除,请检查!".R());
            }
        }

        /// <summary>
        /// 借出确认
        /// 原货位或唯一码发生变化时不允许确认,确认后生成反向借出单
        /// </summary>
        /// <param name="transferId"></param>
        /// <param name="details"></param>
        public void BorrowConfirmNew(string transferId, List<InvTransferDetailEditDTO> details)
        {
            // Same input rules as BorrowConfirm, but this variant never reallocates.
            CheckEmptys(details);

            var orderDetailActions = new List<OrderDetailAction>
            {
                new OrderDetailAction
                {
                    OrderId = transferId,
                    LineIds = details.Select(n => n.LINE_ID).ToList()
                }
            };

            using (var quantumLockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(
                "InvTransferAllocate", orderDetailActions))
            {
                //设置锁表超时时间,默认30000毫秒
                quantumLockManager.SetExpireTime(300000);
                // This flow has no explicit database transaction; it relies on ProhibitCommit and
                // a single Commit at the end.
                quantumLockManager.SetWhId(CommonMethod.GetWhGid(_unity));
                //锁定
                quantumLockManager.Lock();

                var ownerIds = details.Select(p => p.OWNER_ID).Distinct().ToList();
                var skuIds = details.Select(p => p.SKU_ID).Distinct().ToList();
                var lineIds = details.Select(p => p.LINE_ID).Distinct().ToList();
                // Only Allocated lines of the submitted ids are confirmed.
                var status = new List<int>
                {
                    InvTransferStatus.Allocated
                };//只能确认已配货状态的

                var dbDetails = _repo.GetByQuery<inv_transfer_detail>(
                    p => lineIds.Contains(p.LINE_ID) && p.TRANSFER_ID == transferId && status.Contains(p.TRANSFER_STATUS_SC),
                    true);

                CheckDetailExists(dbDetails);

                // TRD_UDF6 is copied onto each line, and any change of source location or code
                // aborts the whole request with that line's id.
                foreach (var detail in dbDetails)
                {
                    var dtoItem = details.First(p => p.LINE_ID == detail.LINE_ID);
                    detail.TRD_UDF6 = dtoItem.TRD_UDF6;
                    if (dtoItem.FROM_LOC != detail.FROM_LOC)
                    {
                        throw new BusinessException($"{transferId}-{detail.LINE_ID},原货位发生变化");
                    }

                    if (detail.TO_LOT_ATTR02 != dtoItem.TO_LOT_ATTR02)
                    {
                        throw new BusinessException($"{transferId}-{detail.LINE_ID},唯一码发生变化");
                    }
                }

                //禁止中途提交
                UnitOfWorkWrap.ProhibitCommit();
                // Init runs after ProhibitCommit, so nothing that Confirm or the reverse-order
                // creation saves is committed until the end.
                invTransferServiceNew.Init(transferId);

                // Picks are fetched for the submitted line ids, which equal the loaded lines once
                // the checks pass.
                var linePickIds = lineIds;
                var pickDetails =
                    _repo.GetByQuery<inv_transfer_pick_detail>(p =>
                        p.TRANSFER_ID == transferId && linePickIds.Contains(p.LINE_ID), true);
                invTransferServiceNew.SetProcessData(pickDetails);
                invTransferServiceNew.Confirm();

                // These options are set after Confirm, so they apply to creating the reverse
                // order, not to the confirmation.
                var options = new InvTransferServiceOptions
                {
                    IsUpdateOrder = true,
                    IsIgnoreStatusCheck = true,
                    IsNotCheckInv = true
                };
                invTransferServiceNew.SetOptions(options);
                var order = invTransferServiceNew.Order;
                // The reverse order has type "ZY02" and is built from the loaded lines and their
                // picks.
                CreateReturnInvTransfer(order, dbDetails, pickDetails, "ZY02");

                UnitOfWorkWrap.ResetCommit();
                UnitOfWorkWrap.Commit();
            }
        }

        /// <summary>
        /// Writes TO_LOT_ATTR06 and the TRD_UDF6 flag onto the line, sends a snapshot of the line
        /// as an edit message, then queues the update.
        /// </summary>
        private void UpdateConfirmFlag(inv_transfer_detail detail, InvTransferDetailEditDTO dtoItem)
        {
            detail.TO_LOT_ATTR06 = dtoItem.TO_LOT_ATTR06;
            //确认标记修改
            detail.TRD_UDF6 = dtoItem.TRD_UDF6;
            var updatePlan = new InvTransferDetailEditDTO();
            updatePlan.Extend(detail);
            invTransferServiceNew.SendMessage(updatePlan, "库存转移明细编辑");

            AutoFillModelData(detail);
            _repo.Update(detail);
        }

        /// <summary>
        /// 保存借出明细
        /// </summary>
        /// <param name="transferId"></param>
        /// <param name="dtoDetails"></param>
        public void SaveBorrowDetail(string transferId, List<InvTransferDetailEditDTO> dtoDetails)
        {
            // Same input rules as the confirmations: no empty location, SKU or code, and no
            // duplicate codes.
            CheckEmptys(dtoDetails);
            using (var quantumLockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(
                "InvTransferAllocate"))
            {
                //设置锁表超时时间,默认30000毫秒
                quantumLockManager.SetExpireTime(300000);
                quantumLockManager.SetWhId(CommonMethod.GetWhGid(_unity));

                // Takes one lock per submitted code on this transfer, with the three-retry
                // condition, so each code is claimed on its own.
                foreach (var item in dtoDetails)
                {
                    //需要锁定所有修改的唯一码
                    quantumLockManager.Init(transferId, condition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes, otherInfoStr: item.TO_LOT_ATTR02);
                    //锁定
                    quantumLockManager.Lock();
                }
                // Only New or Allocated lines without a TRD_UDF6 flag are candidates, which means
                // lines not yet saved as lent.
                var status = new List<int>
                {
                    InvTransferStatus.Allocated,
                    InvTransferStatus.New
                };
                var ownerIds = dtoDetails.Select(p => p.OWNER_ID).Distinct().ToList();
                var skuIds = dtoDetails.Select(p => p.SKU_ID).Distinct().ToList();
                var dbDetails = _repo.GetByQuery<inv_transfer_detail>(p => p.TRANSFER_ID == transferId && ownerIds.Contains(p.OWNER_ID) && skuIds.Contains(p.SKU_ID) &&
                string.IsNullOrEmpty(p.TRD_UDF6) && status.Contains(p.TRANSFER_STATUS_SC), true);

                CheckDetailExists(dbDetails);
                // Rejects codes held on other transfers, already flagged on this one, or placed at
                // another location on this one.
                CheckToLotAttr02UniqueInOtherOrders(dtoDetails, transferId);

                // Commits are prohibited from here until ResetCommit, so the flags, cancellations,
                // deletions and new lines are saved together.
                UnitOfWorkWrap.ProhibitCommit();
                invTransferServiceNew.Init(transferId);
                //初始化dto
                var confirmDtos = new List<InvTransferDetailEditDTO>();
                //已刷新数据
                var existsLineIds = new List<decimal>();

                // Three paths per DTO. A line with the same owner, SKU, location and code is just
                // flagged. Otherwise an allocated, uncoded ZK08 line at that location takes the
                // code and is flagged. Otherwise the DTO is queued for rebuilding. Example: codes
                // U1 and U2, with U1 already on a line, flag that line and give U2 to an uncoded
                // line.
                foreach (var dtoItem in dtoDetails)
                {
                    //直通车数据
                    var detail = dbDetails.FirstOrDefault(p =>
                        p.OWNER_ID == dtoItem.OWNER_ID && p.SKU_ID == dtoItem.SKU_ID &&
                        p.FROM_LOC == dtoItem.FROM_LOC &&
                        p.TO_LOT_ATTR02 == dtoItem.TO_LOT_ATTR02);
                    if (detail != null)
                    {
                        UpdateConfirmFlag(detail, dtoItem);
                        existsLineIds.Add(detail.LINE_ID);
                        continue;
                    }

                    //原唯一码为空且已分配的明细,直接修改唯一码
                    var cancelDetail = dbDetails.FirstOrDefault(p =>
                            p.OWNER_ID == dtoItem.OWNER_ID && p.SKU_ID == dtoItem.SKU_ID &&
                            p.FROM_LOC == dtoItem.FROM_LOC &&
                            string.IsNullOrEmpty(p.FROM_LOT_ATTR02) && p.FROM_SKU_PROPERTY == "ZK08" &&
                            (p.TRANSFER_ALLOCATED_QTY > 0) &&
                             !existsLineIds.Contains(p.LINE_ID));

                    // existsLineIds keeps two DTOs from claiming the same uncoded line.
                    if (cancelDetail != null)
                    {
                        cancelDetail.TO_LOT_ATTR02 = dtoItem.TO_LOT_ATTR02;
                        UpdateConfirmFlag(cancelDetail, dtoItem);
                        existsLineIds.Add(cancelDetail.LINE_ID);
                        continue;
                    }
                    confirmDtos.Add(dtoItem);
                }
                //剩下需要取消并重新生成的行号
                dbDetails = dbDetails.Where(p => !existsLineIds.Contains(p.LINE_ID)).ToList();
                if (confirmDtos != null && confirmDtos.Any())
                {
                    var locIds = dtoDetails.Select(p => p.FROM_LOC).Distinct().ToList();
                    var invsAll = _repo.GetByQuery<vinventory>(p => ownerIds.Contains(p.OWNER_ID) && skuIds.Contains(p.SKU_ID), true);

                    // The stock used to pick each rebuilt line's source is narrowed to the
                    // submitted locations; the full owner/SKU list is still used for the code
                    // check.
                    var invs = invsAll.Where(p => locIds.Contains(p.LOC)).ToList();

                    var cancelDetails = new List<inv_transfer_detail>();

                    // For each queued DTO one remaining line is given up: a line at the same
                    // location first, otherwise any line of the same owner and SKU. It is removed
                    // from the pool, so two queued DTOs with one remaining line fail on the
                    // second.
                    foreach (var dtoItem in confirmDtos)
                    {
                        //为了修改释放库存准备的
                        var cancelDetail = dbDetails.FirstOrDefault(p =>
                            p.OWNER_ID == dtoItem.OWNER_ID && p.SKU_ID == dtoItem.SKU_ID &&
                            p.FROM_LOC == dtoItem.FROM_LOC);
                        if (cancelDetail == null)
                        {
                            cancelDetail = dbDetails.FirstOrDefault(p =>
                                p.OWNER_ID == dtoItem.OWNER_ID && p.SKU_ID == dtoItem.SKU_ID);
                        }
                        if (cancelDetail == null)
                        {
                            throw new BusinessException(("没有可供取消的货品" + dtoItem.SKU_ID + "明细,请检查!").R());
                        }
                        cancelDetails.Add(cancelDetail);
                        dbDetails.RemoveAll(p => p.LINE_ID == cancelDetail.LINE_ID);
                    }

                    if (cancelDetails != null && cancelDetails.Any())
                    {
                        //准备释放库存的缓存数据
                        var cacheService = _unity.Resolve<CacheInvTransferRelatedData>();
                        // Only allocated rows among the chosen lines, and their picks, are loaded
                        // into the cache that the cancellation releases.
                        var detailExpression = new DefaultLambdaExpression<inv_transfer_detail>(n => n.TRANSFER_ALLOCATED_QTY > 0);
                        var pickExpression = new DefaultLambdaExpression<inv_transfer_pick_detail>();
                        var cancelLineIds = cancelDetails.Select(p => p.LINE_ID).ToList();
                        if (cancelLineIds != null && cancelLineIds.Any())
                        {
                            detailExpression.Contains("LINE_ID", cancelLineIds);
                            pickExpression.Contains("LINE_ID", cancelLineIds);
                        }

                        cacheService.Fill(new List<string> { transferId }, new List<inv_transfer>(), new List<inv_transfer_status>(),
                            new List<inv_transfer_detail>(), new List<inv_transfer_pick_detail>(), null,
                            detailExpression.GetExpression(), pickExpression.GetExpression());
                        cacheService.Register(transferId, null, null);

                        var options = new InvTransferServiceOptions
                        {
                            IsUpdateOrder = true,
                            IsIgnoreStatusCheck = true,
                            IsNotCheckInv = true
                        };
                        invTransferServiceNew.SetOptions(options);
                        // With an order in the cache, the lot, lot-attribute and location sets are
                        // filled with empty lists before release.
                        if (cacheService.GetOrder() != null)
                        {
                            cacheService.FillInvLot(new List<inv_lot>());
                            cacheService.FillLotAttri(new List<lot_attribute>());
                            cacheService.FillLocation(new List<location>());
                        }
                        //取消分配,释放库存
                        invTransferServiceNew.SetReleaseData(cacheService);
                        invTransferServiceNew.CancelAllocate();

                        // Builds the new lines before the old ones are deleted; line ids come from
                        // the highest stored LINE_ID plus one.
                        var dtos = OrigationTransferDetails(confirmDtos, invs, transferId, invsAll);
                        invTransferServiceNew.DeleteDetails(cancelLineIds);

                        // Re-initialises from the in-memory order, then creates and allocates the
                        // new lines while ignoring the status check.
                        invTransferServiceNew.Init(invTransferServiceNew.Order);
                        invTransferServiceNew.SetOptions(new InvTransferServiceOptions() { IsIgnoreStatusCheck = true });
                        invTransferServiceNew.CreateDetails(dtos);
                        invTransferServiceNew.Allocate();
                    }
                }

                UnitOfWorkWrap.ResetCommit();
                UnitOfWorkWrap.Commit();
            }
        }

        protected void SendEventMessage()
        {
            TaskContextExtensions.RunAsync(new TaskContextWithWh(_unity), _ =>
            {
            });
        }


        public string SplitPickDetail(string externalOrderId, decimal externalOrderLineId, string skuId, decimal splitQty, LotAttributeDTO lot)
        {
            try
            {
                // Resolved per call; it performs the actual pick split once the pick row is known.
                OutboundInfoService outboundInfoService = _unity.Resolve<OutboundInfoService>();

                // 2、加锁
                using (var locker = FunctionStatusProxyService.QuantumLockManagerProxy
                    .GetQuantumLockManager(nameof(SplitPickDetail), externalOrderId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes))
                {
                    // Locked on the external order id under this method's name, with the
                    // three-retry condition.
                    locker.SetWhId(CommonMethod.GetWhGid(_unity));
                    locker.Lock();

                    // 3、获取单据数据
                    var shippingOrder = _repo.GetQueryableByQuery<shipping_order>(s => s.EXTERNAL_ORDER_ID == externalOrderId).FirstOrDefault();
                    // A missing order is reported as an Exception, not a BusinessException.
                    if (shippingOrder == null)
                    {
                        throw new Exception("订单" + externalOrderId + "不存在，无需处理");
                    }
                    var detail = this._repo.GetQueryableByQuery<shipping_order_detail>(s => s.SHIPPING_ORDER_ID == shippingOrder.SHIPPING_ORDER_ID && s.EXTERNAL_LINE_ID == externalOrderLineId).FirstOrDefault();
                    this.CheckOrderDetail(detail, skuId);
                    // Finds the single Picked row of the line that matches the lot attributes and
                    // holds at least splitQty.
                    var pickId = this.GetPick(shippingOrder.SHIPPING_ORDER_ID, detail.LINE_ID, lot, splitQty);

                    // 4、拆分拣货单
                    return outboundInfoService.SaveSplitPickDetail(_unity, pickId, splitQty).PICK_ID;
                }
            }
            catch (Exception ex)
            {
                // Rethrows unchanged; the caught variable is not used.
                throw;
            }
        }

        public void Borrow(string transferId, string skuId, decimal transferQty, bool isIgnoreStatusCheck)
        {
            // Locked per transfer and SKU with the NoWait condition, so two requests for different
            // SKUs of one transfer do not share a key.
            using (var locker = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(nameof(Borrow),
                transferId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait, skuId))
            {
                //默认5分钟过期
                locker.SetExpireTime(300000);
                locker.SetWhId(CommonMethod.GetWhGid(_unity));
                locker.Lock();

                #region 1、检查数据
                var invTransfer = _repo.GetByID<inv_transfer>(transferId);
                CheckInvTransferExists(invTransfer);

                // Candidate stock: the transfer owner's rows of this SKU with SKU_PROPERTY "ZK08"
                // and positive available quantity.
                var invs = _repo.GetByQuery<vinventory>(
                    p => p.OWNER_ID == invTransfer.OWNER_ID
                    && p.SKU_ID == skuId
                    && p.AVAILABLE_QTY > 0
                    && p.SKU_PROPERTY == "ZK08"
                    , true, true);

                CheckInvExists(invs);
                // A null AVAILABLE_QTY counts as 0 in the total. Example: rows with 2 and 3
                // available allow up to 5.
                CheckAvailableQty(invs.Sum(p => p.AVAILABLE_QTY ?? 0), transferQty);

                #endregion

                #region 2、执行正向库存分配后审核

                // The generated lines are unit lines of the chosen stock; the app service
                // allocates them in one call, optionally ignoring the status check.
                InvTransferEditDTO invTransferEditDTO = new InvTransferEditDTO
                {
                    TRANSFER_ID = transferId,
                    InvTransferDetails = OriginalInvTransferDetails(invs, transferQty),
                };

                var invTransferAppService = _unity.Resolve<InvTransferAppService>();

                invTransferAppService.SetOptions(new InvTransferServiceOptions
                {
                    IsIgnoreStatusCheck = isIgnoreStatusCheck
                });

                invTransferAppService.OnekeyAllocate(invTransferEditDTO);
                #endregion
            }
        }

        public void CloseTransfer(string invTransferId)
        {
            // Everything here is resolved from this container, including a local
            // InvTransferServiceNew that takes the place of the shared field inside this method.
            var unity = UnityTool.GetUnityContainer();

            using (var locker = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("CloseInvTransferDetail",
                invTransferId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait))
            {
                locker.SetWhId(CommonMethod.GetWhGid(unity));
                locker.Lock();

                ///全局代管订单只关闭未分配的转移出库、转移入库，其他状态的不管。
                var invTransferServiceNew = unity.Resolve<InvTransferServiceNew>();
                var cacheInvTransferRelatedData = unity.Resolve<CacheInvTransferRelatedData>();
                // Loads the order and its lines into the cache that the status updates and the
                // stock release below work from.
                cacheInvTransferRelatedData.Register(invTransferId);

                UnitOfWorkWrap.ProhibitCommit();//阻止保存 后面将是同一个连接，所以这里可以先阻止后面的保存.

                var order = cacheInvTransferRelatedData.GetOrder();

                if (order == null)
                {
                    throw new BusinessException(C.R("InvTransferServiceNew_00016").FormatStr(C.R("TRANSFER_ID"), invTransferId));
                }

                var invTransferDetails = cacheInvTransferRelatedData.GetDetails();
                // Only New lines are closed; with none, the method returns without changing
                // anything.
                var invTransferDetailsNew = invTransferDetails?.Where(n => n.TRANSFER_STATUS_SC == InvTransferStatus.New).ToList();
                if (invTransferDetailsNew == null || invTransferDetailsNew.Any() == false)
                {
                    return;
                }
                invTransferServiceNew.Init(cacheInvTransferRelatedData.GetOrder());
                // The cache is handed over as the release data, so the service releases stock for
                // what it holds.
                invTransferServiceNew.SetReleaseData(cacheInvTransferRelatedData);

                foreach (var item in invTransferDetailsNew)
                {
                    item.TRANSFER_STATUS_SC = InvTransferStatus.Closed;

                }

                // Distinct statuses of the lines that are still not Closed decide the header
                // status.
                List<int> statuss = invTransferDetails.Where(n => n.TRANSFER_STATUS_SC != InvTransferStatus.Closed)
                                .Select(n => n.TRANSFER_STATUS_SC).Distinct().ToList();



                int statusSc = InvTransferStatus.Closed;//明细的状态就设置成关闭是处理这种情况，明细都是关闭的
                bool isAll = false;

                // Example: no open lines gives Closed for everything; open lines all 30 give 30
                // with isAll; open lines at 20 and 30 give the highest, 30, without isAll.
                if (statuss == null || statuss.Any() == false)//明细都是关闭的。
                {
                    statusSc = InvTransferStatus.Closed;

                    isAll = true;
                }
                else
                if (statuss?.Count == 1)//明细的状态一样
                {
                    statusSc = statuss.First();

                    isAll = true;
                }
                else
                if (statuss?.Count > 1)//部分明细取消，部分明细未取消。这个时候取最大的状态
                {
                    statusSc = statuss.Max(n => n);

                    isAll = false;
                }

                if (isAll)
                {
                    order.TRANSFER_STATUS_SC = statusSc;
                }
                else
                {
                    // A partial close stores the highest open status minus 5 on the header; for
                    // the 20 and 30 example the header gets 25.
                    order.TRANSFER_STATUS_SC = statusSc - 5; //部分关闭了，单据状态作特殊处理。
                }



                // Passes the derived status and whether it applies to the whole order, and then
                // records a Close operation.
                invTransferServiceNew.UpdateOrderProcess(statusSc, isAll);

                invTransferServiceNew.Operation(SCM.WMS7.Service.OperationLog.Operation.Close);

                UnitOfWorkWrap.ResetCommit();
                UnitOfWorkWrap.Commit();
            }
        }

        /// <summary>
        /// 取消分配: releases the stock allocated to the given lines of the transfer, as the cancel
        /// step of the other confirm flow in this class does (cache of the allocated lines and their
        /// picks, then InvTransferServiceNew.CancelAllocate).
        /// </summary>
        private void CancelAllocate(string transferId, List<inv_transfer_detail> cancelDetails)
        {
            var cacheService = _unity.Resolve<CacheInvTransferRelatedData>();
            // Only lines among the given ids that still have an allocated quantity are cached,
            // together with their pick rows.
            var detailExpression = new DefaultLambdaExpression<inv_transfer_detail>(n => n.TRANSFER_ALLOCATED_QTY > 0);
            var pickExpression = new DefaultLambdaExpression<inv_transfer_pick_detail>();
            var cancelLineIds = cancelDetails.Select(p => p.LINE_ID).ToList();
            // The line ids are always added to both filters, so no other line or pick of the
            // transfer is released.
            detailExpression.Contains("LINE_ID", cancelLineIds);
            pickExpression.Contains("LINE_ID", cancelLineIds);
            cacheService.Fill(new List<string> { transferId }, new List<inv_transfer>(), new List<inv_transfer_status>(),
                new List<inv_transfer_detail>(), new List<inv_transfer_pick_detail>(), null,
                detailExpression.GetExpression(), pickExpression.GetExpression());
            cacheService.Register(transferId, null, null);
            // Updates the order and skips the status and inventory checks during cancellation.
            invTransferServiceNew.SetOptions(new InvTransferServiceOptions { IsUpdateOrder = true, IsIgnoreStatusCheck = true, IsNotCheckInv = true });
            // With an order in the cache, the lot, lot-attribute and location sets are filled with
            // empty lists before release.
            if (cacheService.GetOrder() != null)
            {
                cacheService.FillInvLot(new List<inv_lot>());
                cacheService.FillLotAttri(new List<lot_attribute>());
                cacheService.FillLocation(new List<location>());
            }
            invTransferServiceNew.SetReleaseData(cacheService);
            invTransferServiceNew.CancelAllocate();
        }
    }
}
