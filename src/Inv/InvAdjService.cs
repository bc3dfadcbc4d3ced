/*
 * Builds and processes stock adjustment orders: a header with its status rows, its adjustment
 * lines, and the release of count holds tied to it. One instance caches the current header, its
 * lines and its status rows in fields. Init loads them for an id, and Create leaves the new header
 * cached, so CreateDetails, CreateUnreceivedDetail, Confirm and UnHoldInvs then act on that cached
 * header; Create or Init must run first. Writes go through the repository and the wrapped unit of
 * work and are saved by Commit, which also restores the change-detection setting that
 * DisableDetect recorded. Confirmation and hold release are passed to InvInfoService and
 * InvHoldServiceNew, resolved from the work context.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.OperationLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Transactions;

namespace SCM.WMS7.Service.Inv
{
    public partial class InvAdjService : IInvAdjService
    {
        readonly IWmsWorkContext unity;
        CrudRepositoryBase repo;
        private string adjId;
        /// <summary>
        /// The header that every instance method works on. It is null until Create or Init, and
        /// Confirm clears it so the next Init reloads it. Several methods dereference it without a
        /// check.
        /// </summary>
        private inv_adj order;
        UnitOfWork<scmwmsContext> unitofWork;
        UnitOfWorkWrap<scmwmsContext> newUnitofWork;
        bool isCommit;
        /// <summary>
        /// The change-detection setting that DisableDetect found and that Commit writes back; Reset
        /// and the constructor set it to true.
        /// </summary>
        bool autoDetect;
        IOperationLogProcessor operationLog;
        private List<inv_adj_status> detailStatus;
        private List<inv_adj_detail> details;
        /// <summary>
        /// While set, UpdateStatus edits status rows only in memory, because during Create those
        /// rows are inserted afterwards by BatchInsert. It is set only in Create and stays set for
        /// the rest of the instance's life.
        /// </summary>
        bool isCreate;
        /// <summary>
        /// When true, CheckHoldExist accepts an empty hold list. SetIsNotException sets it, and
        /// Reset does not clear it.
        /// </summary>
        bool isNotException;
        /// <summary>
        /// 调整状态集合
        /// </summary>
        public List<inv_adj_status> Process
        {
            // Loads the status rows of the cached header on first use. GenerateStatus and Reset
            // replace or clear the cache.
            get
            {
                if (detailStatus == null)
                {
                    detailStatus = GetinvAdjStatus(order.ADJ_ID);
                }
                return detailStatus;
            }
            private set { detailStatus = value; }
        }

        /// <summary>
        /// 子订单行id
        /// </summary>
        public decimal MaxLineId
        {
            // The highest LINE_ID on the header when a batch starts, or 0 when there are no lines.
            // BuildDetail and BuildUnreceivedDetail increment it for each new line, so the
            // numbering continues.
            get; private set;
        }

        /// <summary>
        /// 订单行
        /// </summary>
        public List<inv_adj_detail> Details
        {
            // Read from the database once per header. CreateDetails appends its new lines to this
            // list, so afterwards the cache also holds lines that are not committed yet.
            get
            {
                if (details == null)
                {
                    details = GetDetails(order.ADJ_ID);
                }
                return details;
            }
            private set { details = value; }
        }

        #region 子明细过滤
        /// <summary>
        /// An optional predicate from SetDetailFilter that narrows the lines Confirm and UnHoldInvs
        /// act on. It runs against the in-memory Details list, and neither Init nor Reset clears
        /// it.
        /// </summary>
        System.Linq.Expressions.Expression<Func<inv_adj_detail, bool>> detailFilter;
        #endregion

        /// <summary>
        /// Fetched again from the login context on every access.
        /// </summary>
        DTO_LOGIN_USER_INFO user
        {
            get { return Common.Utility.GetLoginUser(); }
        }
        /// <summary>
        /// Starts with autoDetect true, so a Commit before any DisableDetect turns change detection
        /// on.
        /// </summary>
        public InvAdjService(IWmsWorkContext unity, CrudRepositoryBase repo, UnitOfWork<scmwmsContext> unitofWork, UnitOfWorkWrap<scmwmsContext> newUnitofWork, IOperationLogProcessor operationLog)
        {
            this.unity = unity;
            this.repo = repo;
            this.unitofWork = unitofWork;
            this.newUnitofWork = newUnitofWork;
            autoDetect = true;
            this.operationLog = operationLog;
        }
        /// <summary>
        /// 创建调整单
        /// </summary>
        /// <param name="dto"></param>
        /// <returns></returns>
        public string Create(InvAdjEditDTO dto)
        {
            isCreate = true;
            // Turns off automatic change detection for the batch of inserts; Commit at the end
            // restores the setting recorded here.
            DisableDetect();
            CheckRequired(dto);
            SetDefault(dto);
            // The id must exist before GenerateStatus runs, because that method copies it into
            // every status row's ORDER_ID.
            dto.ADJ_ID = GeneratedId();
            dto.ADJ_STATUS_SC = CommonStatus.New;
            //获取默认仓库为非EDI仓库 所以默认已评审
            dto.IS_REVIEWED = "Y";
            dto.REVIEWED_DATE = DateTime.Now.ToString();
            if (!dto.ADJ_DATE.HasValue)
            {
                dto.ADJ_DATE = DateTime.Now;
            }
            order = new inv_adj();
            // Copies the prepared dto, with its defaults, id, status and review flag, onto a new
            // header, which becomes the cached order.
            WmsAutoMapper.Mapper.Map(dto, order);
            // Assigning Process here keeps the lazy getter from querying for rows that are not
            // saved yet.
            Process = GenerateStatus(dto);
            //写状态
            UpdateStatus(InvAdjStatus.New, true);
            //自动回填信息
            AutoFillModelData(order);
            //记录审核人信息
            dto.REVIEWED_BY = order.CREATED_BY;
            //插入单据明
            repo.Insert(order);
            repo.BatchInsert(Process.ToArray());
            //存储用户自定义字段数据
            SaveUdfData(dto);

            Operation(OperationLog.Operation.New);
            // Saves without Reset, so the header stays cached and CreateDetails or Confirm can
            // follow on the same instance, as CreateAndOneClickConfirm does.
            Commit(false);
            return dto.ADJ_ID;
        }

        /// <summary>
        /// 创建调整明细单
        /// </summary>
        /// <param name="dtos"></param>
        public void CreateDetails(List<InvAdjDetailQueryDTO> dtos)
        {
            // Needs a cached header from Create or Init; Commit restores the detection setting.
            DisableDetect();
            CheckExist();

            List<InventoryAdjQueryDTO> invadljs = new List<InventoryAdjQueryDTO>();
            // Maps each split piece back to the inventory row it came from; BuildDetail uses this
            // link later.
            Dictionary<InventoryAdjQueryDTO, vinventory> invClass = new Dictionary<InventoryAdjQueryDTO, vinventory>();
            //分割数据
            for (int i = 0; i < dtos.Count; i++)
            {
                var invdd = dtos[i];
                // Each request line is forced onto the header's owner before its inventory is
                // looked up.
                SetDefault(invdd);
                // Inventory is narrowed by owner and SKU, then by LPN, case, lot and location only
                // when each one is given. A blank field matches any value.
                var invs = repo.GetQueryableByQuery<vinventory>(q => q.OWNER_ID == invdd.OWNER_ID && q.SKU_ID == invdd.SKU_ID);
                if (!string.IsNullOrEmpty(invdd.LPN_ID))
                {
                    invs = invs.Where(q => q.LPN_ID == invdd.LPN_ID);
                }
                if (!string.IsNullOrEmpty(invdd.CASE_ID))
                {
                    invs = invs.Where(q => q.CASE_ID == invdd.CASE_ID);
                }
                if (!string.IsNullOrEmpty(invdd.LOT))
                {
                    invs = invs.Where(q => q.LOT == invdd.LOT);
                }
                if (!string.IsNullOrEmpty(invdd.LOC))
                {
                    invs = invs.Where(q => q.LOC == invdd.LOC);
                }
                var invdtls = invs.ToList();
                // When no inventory matches, the whole call fails before anything is written.
                CheckInventory(invdtls);
                // The requested DIFF_QTY is spread over the matching rows in query order. A
                // decrease takes at most each row's AVAILABLE_QTY, while an increase lands wholly
                // on the first row. Example: DIFF_QTY -10 over rows with 4, 0 and 8 available
                // gives pieces of -4 and -6, and the middle row is skipped; +5 puts +5 on the
                // first row, and the loop then stops.
                foreach (var inv in invdtls)
                {

                    var invdiff = Math.Abs(invdd.DIFF_QTY);
                    // Stops once the remaining difference has been fully allotted.
                    if (invdiff <= 0)
                    {
                        break;
                    }
                    var avilQty = CommonMethod.GetDecValue(inv.AVAILABLE_QTY);
                    // A decrease skips rows that have nothing available.
                    if (avilQty <= 0 && invdd.DIFF_QTY < 0)
                    {
                        continue;
                    }
                    var diff = invdd.DIFF_QTY; ;
                    // Caps a decrease at the available quantity. A decrease that fits within
                    // availability, or any increase, keeps the whole remainder.
                    if (avilQty < invdiff && invdd.DIFF_QTY <= 0)
                    {
                        diff = -1 * avilQty;
                    }

                    InventoryAdjQueryDTO invq = new InventoryAdjQueryDTO();
                    WmsAutoMapper.Mapper.Map(inv, invq);
                    // ADJ_QTY is the row's quantity after the change; for example, INV_QTY 12 with
                    // a piece of -4 gives 8.
                    invq.ADJ_QTY = inv.INV_QTY + diff;
                    invq.DIFF_QTY = diff;
                    // This is the amount left for the next row. Subtracting a negative piece moves
                    // the remainder toward zero.
                    invdd.DIFF_QTY -= diff;
                    invadljs.Add(invq);
                    invClass.Add(invq, inv);
                }
                // A remainder means the matching stock could not cover the decrease. The message
                // carries the shortfall, and this call has not inserted anything yet.
                if (Math.Abs(invdd.DIFF_QTY) > 0)
                {
                    throw new Exception(string.Format(C.R("InvAdjService_00001"), Math.Abs(invdd.DIFF_QTY)));
                }
            }
            List<inv_adj_detail> ls = new List<inv_adj_detail>();
            MaxLineId = repo.GetQueryableByQuery<inv_adj_detail>(q => q.ADJ_ID == order.ADJ_ID).Select(n => n.LINE_ID).OrderByDescending(n => n).FirstOrDefault();

            foreach (var dqd in invadljs)
            {
                var inv = invClass[dqd];
                var adjD = BuildDetail(inv, dqd);
                ls.Add(adjD);
            }
            // The lines just built are added to the cached Details list. The totals below
            // therefore count both earlier lines and this batch.
            Details.AddRange(ls);
            repo.BatchInsert(ls.ToArray());
            // This total sums the quantities after adjustment, not the differences as
            // UpdateOrderInfo does.
            order.TOTAL_ADJ_QTY = Details.Sum(d => d.ADJ_QTY);
            order.TOTAL_SKU_CLASS_COUNT = Details.Select(d => d.SKU_ID).Distinct().Count();
            Operation(OperationLog.Operation.NewDetail);
            Commit(false);
        }

        /// <summary>
        /// 生成未接收调整明细
        /// </summary>
        /// <param name="dto"></param>
        public void CreateUnreceivedDetail(InvAdjUnreceivedDetailDTO dto)
        {
            // Every check runs before any write. CheckSkuExist comes before CheckLotAttribute
            // because the latter reads the SKU's lot template and relies on the SKU record being
            // found.
            CheckExist();
            CheckRequired(dto);
            CheckAdjQty(dto.ADJ_QTY);
            CheckSkuExist(dto.SKU_ID);
            CheckPackExist(dto.PACK_ID, dto.UOM_ID);
            CheckLocExist(dto.LOC);
            CheckInvExist(dto);
            CheckLotAttribute(dto);
            // The default UOM is filled only after CheckPackExist, which skips its UOM test when
            // none was given.
            SetDefault(dto);
            SetDetailMaxLineId();
            var adjDetail = BuildUnreceivedDetail(dto);
            // Inserted through the wrapped unit of work, which Commit saves together with the
            // header update.
            newUnitofWork.Insert(adjDetail);
            UpdateOrderInfo(adjDetail);
            Operation(OperationLog.Operation.NewDetail);
            Commit(false);
        }

        /// <summary>
        /// 校验库存是否存在
        /// </summary>
        /// <param name="dto"></param>
        private void CheckInvExist(InvAdjUnreceivedDetailDTO dto)
        {
            // The line's lot attributes become query conditions. The owner is taken as the
            // header's SKU owner, the same way GenerateLot does.
            var queryDto = AutoMapperTool.Map<InvAdjUnreceivedDetailDTO, LotAttributeApiDTO>(dto);
            queryDto.OWNER_ID = order.SKU_OWNER_ID ?? order.OWNER_ID;
            var queryModel = CommonMethod.BuildConditionItems(queryDto);
            // LPN and case are added only when given, so a blank one matches stock with any LPN or
            // case.
            if (!string.IsNullOrEmpty(dto.LPN_ID))
            {
                queryModel.Items.Add(new ConditionItem { Field = "LPN_ID", Value = dto.LPN_ID });
            }
            if (!string.IsNullOrEmpty(dto.CASE_ID))
            {
                queryModel.Items.Add(new ConditionItem { Field = "CASE_ID", Value = dto.CASE_ID });
            }
            var inv = repo.GetQueryableByQuery<vinv_lot_loc_lpn_case>().Where(queryModel).FirstOrDefault();
            // Any matching stock row rejects the line, because an unreceived line may only create
            // stock that does not exist yet for these attributes.
            if (inv != null)
            {
                LotAttributeEditDTO queryParam = new LotAttributeEditDTO();
                //dto赋值到queryParam
                queryParam.Extend(dto);
                // The message shows the SKU, the LPN, the case and a key built from the line's lot
                // attributes.
                throw new BusinessException(string.Format(C.R("InvAdjService_00002"), dto.SKU_ID, dto.LPN_ID, dto.CASE_ID, CommonMethod.GenerateUniqueKey(queryParam)));
            }
        }

        /// <summary>
        /// 校验dto的批次属性是否和规则一致
        /// </summary>
        /// <param name="dto"></param>
        private void CheckLotAttribute(InvAdjUnreceivedDetailDTO dto)
        {
            if (HasMandatoryInLotAttributeEmpty(dto))
            {
                throw new BusinessException(dto.SKU_ID + "," + C.R("Processor_DetailProcessor_000020"));
            }
        }

        private void SetDetailMaxLineId()
        {
            // Gives 0 when the header has no lines yet, because FirstOrDefault of a decimal
            // sequence is 0.
            MaxLineId = repo.GetQueryableByQuery<inv_adj_detail>(q => q.ADJ_ID == order.ADJ_ID).Select(n => n.LINE_ID).OrderByDescending(n => n).FirstOrDefault();
        }

        /// <summary>
        /// 查询调整单
        /// </summary>
        /// <param name="searchParam"></param>
        /// <returns></returns>
        public List<inv_adj> Search(SearchParameters searchParam)
        {
            var result = repo.GetByPage<inv_adj>(searchParam, string.Empty).ToList();
            return result;
        }



        /// <summary>
        /// 获取订单状态信息
        /// </summary>
        /// <returns></returns>
        private int GetOrderStatus()
        {
            // Derives a header status from the distinct statuses of its lines. A single shared
            // status is returned as it is, and a mix that includes Confirmed gives PartConfirmed.
            // Any other mix gives the highest code. Example: {New, Confirmed} gives PartConfirmed.
            // With no lines the list is empty and Last() throws InvalidOperationException.
            var s = Details.Select(n => n.ADJ_STATUS_SC).Distinct().ToList();
            if (s.Count == 1)
            {
                return s.First();
            }
            //如果全部已经复核或者包含已确认那么把订单状态设置为部分确认
            if (s.Any(n => n == InvAdjStatus.Confirmed))
            {
                return InvAdjStatus.PartConfirmed;
            }
            return s.OrderBy(n => n).Last();
        }

        /// <summary>
        /// 生成批次
        /// </summary>
        /// <param name="dto"></param>
        /// <param name="model"></param>
        private void GenerateLot(InvAdjUnreceivedDetailDTO dto, inv_adj_detail model)
        {
            var tmpDto = new LotAttributeApiDTO { OWNER_ID = order.SKU_OWNER_ID ?? order.OWNER_ID };
            tmpDto.Extend(dto);
            //计算批次id
            tmpDto.PACK_ID = model.PACK_ID;
            // Looks up or creates the lot for these attributes under transaction type AJ in the
            // current warehouse.
            var lot = tmpDto.GetOrGenerateLot(TransType.AJ, string.Empty, CommonMethod.GetWh(unity), unity);
            // Ties the lot to this order and line, so the line's LINE_ID must be set before this
            // runs, as it is in BuildUnreceivedDetail.
            lot.RECEIPT_ID = model.ADJ_ID;
            lot.RECEIPT_LINE_ID = model.LINE_ID;
            model.KEY_LOT = lot.KEY_LOT;
            model.LOT = lot.LOT;
        }

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="adjId"></param>
        public void Init(string adjId)
        {
            // Reloads only for a new or different id. Calling it again with the current id keeps
            // the cached header and lines, including any that are not saved yet.
            if (order == null || adjId != order.ADJ_ID)
            {
                this.adjId = adjId;
                // When GetOrder returns null, order stays null, and CheckExist reports it later.
                order = GetOrder(adjId);
                Reset();
            }
        }
        /// <summary>
        /// 重置状态
        /// </summary>
        private void Reset()
        {
            // Clears the lazy caches so the next Process or Details access reads the database. The
            // detail filter and isNotException are kept.
            Process = null;
            autoDetect = true;
            details = null;
        }
        public inv_adj GetOrder(string adjId)
        {
            var order = repo.GetByID<inv_adj>(adjId);
            return order;
        }
        public List<inv_adj_detail> GetDetails(string adjId)
        {
            var details = repo.GetByQuery<inv_adj_detail>(n => n.ADJ_ID == adjId);
            return details;
        }

        public List<inv_adj_status> GetinvAdjStatus(string adjId)
        {
            return repo.GetByQuery<inv_adj_status>(s => s.ORDER_ID == adjId);
        }

        /// <summary>
        /// 确认调整单: the order is checked (exists, has lines, reviewed when SYS-10009 asks for it,
        /// quantities valid) and its lines (those of SetDetailFilter, else all New ones) are
        /// confirmed by InvInfoService.ConfirmInvAdjDetail, which posts the stock, updates the
        /// statuses and commits; the first failed line is raised.
        /// </summary>
        public void Confirm(string adjId, bool iscommt = false)
        {
            // Init keeps the cache when the id matches. After Create and CreateDetails on the same
            // instance, the just-added lines are confirmed without a reload.
            Init(adjId);
            CheckExist();
            CheckHasDetail();
            CheckAdjIsReviewed();
            // Rejects any line whose decrease is larger than its stock, or whose resulting
            // quantity is negative.
            CheckAdjQty();
            // Only lines that are still New are sent, by LINE_ID, as one comma-separated list such
            // as "4,5,6".
            var lines = (detailFilter == null ? Details : Details.AsQueryable().Where(detailFilter).ToList())
                .Where(n => n.ADJ_STATUS_SC == InvAdjStatus.New).Select(n => n.LINE_ID.ToString()).ToList();
            // The first result not marked Y counts as the failure.
            var failed = unity.Resolve<InvInfoService>().ConfirmInvAdjDetail(adjId, string.Join(",", lines)).FirstOrDefault(n => n.IS_OK != "Y");
            // The cached order and lines are stale once the confirmation has been saved.
            order = null;
            if (failed != null)
            {
                throw new BusinessException(failed.ERROR_MSG);
            }
        }

        /// <summary>
        /// 创建并一键确认: creates the header, adds its details and confirms them.
        /// </summary>
        public string CreateAndOneClickConfirm(InvAdjEditDTO dto, List<InvAdjDetailQueryDTO> dtos)
        {
            // All three calls share the cached header: Create leaves it loaded, CreateDetails adds
            // lines to it, and Confirm reuses it because the id matches.
            var id = Create(dto);
            CreateDetails(dtos);
            Confirm(id, true);
            return id;
        }

        /// <summary>
        /// 解冻调整单的冻结库存: the count holds of the order's lines (those of SetDetailFilter, else
        /// all) are released in full and saved (InvHoldServiceNew.BatchExecuteInvUnHold); no hold
        /// is an error unless SetIsNotException(true); the first failed release is raised.
        /// </summary>
        public void UnHoldInvs(string invAdjId)
        {
            Init(invAdjId);
            // Uses the same filter as Confirm, but includes lines of any status.
            var adjDetails = detailFilter == null ? Details : Details.AsQueryable().Where(detailFilter).ToList();
            // Returns an empty list when the header has no count id or there are no lines.
            var holds = GetInvHoldsByAdjDetail(adjDetails);
            // Throws on an empty list unless SetIsNotException(true) was called. In that case the
            // early return below ends the call quietly.
            CheckHoldExist(holds);
            if (holds.Count == 0)
            {
                return;
            }
            var holdService = unity.Resolve<InvHoldServiceNew>();
            holdService.SetInvHolds(holds.Select(n => n.HOLD_ID).ToList());
            // Only IS_OK equal to N counts as a failure here, whereas Confirm treats anything
            // other than Y as one.
            var failed = holdService.BatchExecuteInvUnHold().FirstOrDefault(n => n.IS_OK == "N");
            if (failed != null)
            {
                throw new BusinessException(failed.ERROR_MSG);
            }
        }

        /// <summary>
        /// Saves the pending work (the wrap commits the unit of work with it) and turns change
        /// detection back to what DisableDetect found; isReset also drops the cached order state.
        /// </summary>
        private void Commit(bool isReset)
        {
            // The recorded setting is put back before saving, so the save runs with the caller's
            // setting.
            unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = autoDetect;
            newUnitofWork.Commit();
            if (isReset)
            {
                Reset();
            }
        }

        /// <summary>
        /// 存储用户自定义字段: the header's user-defined fields (UdfMethod.SaveUdfData).
        /// </summary>
        private void SaveUdfData(InvAdjEditDTO dto)
        {
            unity.Resolve<UdfMethod>().SaveUdfData(order, dto, unitofWork.DataContext);
        }

        /// <summary>
        /// 调整明细: one line per inventory row it was split from - the row's owner, SKU, lot,
        /// location, LPN and case, its quantity as INV_QTY and the resulting ADJ_QTY / DIFF_QTY.
        /// </summary>
        private inv_adj_detail BuildDetail(vinventory inv, InventoryAdjQueryDTO dqd)
        {
            var detail = new inv_adj_detail();
            // Copies the inventory row's matching properties onto the line, then overrides the id,
            // line number, quantities and status.
            detail.Extend(inv);
            detail.ADJ_ID = order.ADJ_ID;
            // Pre-increment: with MaxLineId 3 this line gets 4, and MaxLineId becomes 4.
            detail.LINE_ID = ++MaxLineId;
            detail.INV_QTY = inv.INV_QTY;
            detail.ADJ_QTY = Convert.ToDecimal(dqd.ADJ_QTY);
            detail.DIFF_QTY = dqd.DIFF_QTY;
            detail.ADJ_STATUS_SC = InvAdjStatus.New;
            detail.WH_ID = CommonMethod.GetWhGid(unity);
            AutoFillModelData(detail);
            return detail;
        }

        private string SkuOwnerId => order.SKU_OWNER_ID ?? order.OWNER_ID;

        private void CheckSkuExist(string skuId)
        {
            if (repo.GetByID<sku>(SkuOwnerId, skuId) == null)
            {
                throw new BusinessException(C.R("货主[" + SkuOwnerId + "],货品[" + skuId + "]不存在或已删除") + "!");
            }
        }

        private void CheckPackExist(string packId, string uomId)
        {
            // The pack must exist, and a given UOM must be one of its units. An empty UOM passes
            // here.
            var skuPackService = new SkuManage.SkuPackService(unity);
            skuPackService.Init(packId);
            if (!skuPackService.HasPack)
            {
                throw new BusinessException(packId + C.R("VAS_000253"));
            }
            if (!string.IsNullOrEmpty(uomId) && skuPackService.GetPackByUom(uomId) == null)
            {
                throw new BusinessException(C.R("OutboundInfoService_000045"));
            }
        }

        private void CheckLocExist(string loc)
        {
            if (repo.GetByID<location>(loc) == null)
            {
                throw new BusinessException(loc + "," + C.R("InboundInfoService_000060"));
            }
        }

        /// <summary>
        /// Whether a lot attribute that the SKU's lot template makes mandatory on receipt
        /// (LOT_ATTR_MANDATORY_IN = Y) is empty on the line.
        /// </summary>
        private bool HasMandatoryInLotAttributeEmpty(InvAdjUnreceivedDetailDTO dto)
        {
            // The SKU is expected to exist, which CheckSkuExist has already verified in
            // CreateUnreceivedDetail.
            var sku = repo.GetByID<sku>(SkuOwnerId, dto.SKU_ID);
            var mandatories = repo.GetByQuery<lot_template_detail>(d => d.LOT_TEMPLATE_ID == sku.LOT_TEMPLATE_ID && d.LOT_ATTR_MANDATORY_IN == "Y");
            return mandatories.Any(d =>
            {
                // Each mandatory field is read from the dto by property name. Template fields with
                // no matching property are ignored, and a value that prints as empty counts as
                // missing; for example, a mandatory property holding null makes the line fail.
                var value = typeof(InvAdjUnreceivedDetailDTO).GetProperty(d.LOT_ATTR_FIELD)?.GetValue(dto);
                return typeof(InvAdjUnreceivedDetailDTO).GetProperty(d.LOT_ATTR_FIELD) != null && string.IsNullOrEmpty(value?.ToString());
            });
        }

        /// <summary>
        /// The pack's base UOM when the line names none.
        /// </summary>
        private void SetDefault(InvAdjUnreceivedDetailDTO dto)
        {
            if (string.IsNullOrEmpty(dto.UOM_ID))
            {
                var skuPackService = new SkuManage.SkuPackService(unity);
                skuPackService.Init(dto.PACK_ID);
                dto.UOM_ID = skuPackService.EAPack.UOM_ID;
            }
        }

        /// <summary>
        /// 未接收调整明细: a line for goods not yet in stock - INV_QTY 0, ADJ_QTY = DIFF_QTY = the
        /// quantity given - with a lot generated from its attributes (GenerateLot).
        /// </summary>
        private inv_adj_detail BuildUnreceivedDetail(InvAdjUnreceivedDetailDTO dto)
        {
            var sku = repo.GetByID<sku>(SkuOwnerId, dto.SKU_ID);
            // The owner is the header's owner, and the SKU owner falls back as in SkuOwnerId.
            // SKU_NAME is null when the SKU is not found.
            var detail = new inv_adj_detail
            {
                ADJ_ID = order.ADJ_ID,
                LINE_ID = ++MaxLineId,
                OWNER_ID = order.OWNER_ID,
                SKU_OWNER_ID = SkuOwnerId,
                SKU_ID = dto.SKU_ID,
                SKU_NAME = sku?.SKU_NAME,
                LOC = dto.LOC,
                LPN_ID = dto.LPN_ID,
                CASE_ID = dto.CASE_ID,
                PACK_ID = dto.PACK_ID,
                UOM_ID = dto.UOM_ID,
                INV_QTY = 0,
                ADJ_QTY = Convert.ToDecimal(dto.ADJ_QTY),
                DIFF_QTY = Convert.ToDecimal(dto.ADJ_QTY),
                ADJ_STATUS_SC = InvAdjStatus.New,
                WH_ID = CommonMethod.GetWhGid(unity)
            };
            // Fills KEY_LOT and LOT on the line.
            GenerateLot(dto, detail);
            AutoFillModelData(detail);
            return detail;
        }

        /// <summary>
        /// The header totals with a new line: TOTAL_ADJ_QTY and VARIANCE_SUM grow by its DIFF_QTY
        /// (DeleteInvAdjDetail takes it off again), TOTAL_SKU_CLASS_COUNT is recounted.
        /// </summary>
        private void UpdateOrderInfo(inv_adj_detail adjDetail)
        {
            // Adds the line's difference, which for an unreceived line equals its ADJ_QTY because
            // INV_QTY is 0. Example: a total of 20 plus a line of 5 gives 25.
            order.TOTAL_ADJ_QTY = CommonMethod.GetDecValue(order.TOTAL_ADJ_QTY) + adjDetail.DIFF_QTY;
            order.VARIANCE_SUM = CommonMethod.GetDecValue(order.VARIANCE_SUM) + adjDetail.DIFF_QTY;
            // The new line is not saved yet, so its SKU is appended to the SKUs of the saved lines
            // before counting. For example, saved A, A and B plus a new B gives 2.
            order.TOTAL_SKU_CLASS_COUNT = repo.GetQueryableByQuery<inv_adj_detail>(q => q.ADJ_ID == order.ADJ_ID).Select(q => q.SKU_ID).ToList()
                .Append(adjDetail.SKU_ID).Distinct().Count();
            AutoFillModelData(order);
            newUnitofWork.Update(order);
        }

        #region private
        private void SetDefault(InvAdjDetailQueryDTO detail)
        {
            // Request lines always take the header's owner, whatever owner they carried.
            detail.OWNER_ID = order.OWNER_ID;
        }

        private void CheckInventory(List<vinventory> invs)
        {
            if (invs.Count == 0)
            {
                throw new Exception(C.R("库存记录不存在"));
            }
        }

        private void SetDefault(InvAdjEditDTO dto)
        {
            // Sets defaults: the SKU owner falls back to the owner, the reason to Normal, and the
            // creator and reviewer to the logged-in user.
            if (string.IsNullOrEmpty(dto.SKU_OWNER_ID))
            {
                dto.SKU_OWNER_ID = dto.OWNER_ID;
            }
            if (string.IsNullOrEmpty(dto.ADJ_REASON_SC))
            {
                dto.ADJ_REASON_SC = "Normal";
            }
            if (StringHelper.IsEmpty(dto.CREATED_BY))
            {
                dto.CREATED_BY = user.UserID;
            }
            if (StringHelper.IsEmpty(dto.IS_EDI_SYNC_FLG))
            {
                dto.IS_EDI_SYNC_FLG = "否";
            }
            if (StringHelper.IsEmpty(dto.REVIEWED_BY))
            {
                dto.REVIEWED_BY = user.UserID;
            }
        }

        private void CheckRequired(InvAdjEditDTO dto)
        {
            if (string.IsNullOrEmpty(dto.OWNER_ID))
            {
                throw new BusinessException(string.Format(C.R("InvAdjService_00003"), C.R("OWNER_ID")));
            }
        }

        private void CheckRequired(InvAdjUnreceivedDetailDTO dto)
        {
            if (string.IsNullOrEmpty(dto.SKU_ID))
            {
                throw new BusinessException(string.Format(C.R("InvAdjService_00003"), C.R("SKU_ID")));
            }
            if (string.IsNullOrEmpty(dto.LOC))
            {
                throw new BusinessException(string.Format(C.R("InvAdjService_00003"), C.R("LOC")));
            }
        }

        private void Operation(Operation operate, OperationStatus status = OperationStatus.Success)
        {
            // Logs against the cached header's id, so a header must be loaded.
            operationLog.Log(new OperationInfo { BussnessId = order.ADJ_ID, OperationModule = OperationModule.ADJUSTMENT, Operation = operate, Status = status });
        }

        private void UpdateStatus(int step, bool isComplted = true)
        {
            // Picks the status row whose STATUS equals the step. When there is no such row, the
            // next line throws NullReferenceException.
            var currentProcess = Process.FirstOrDefault(n => n.STATUS == step);
            currentProcess.EXECUTE_BY = user.UserID;
            // The begin time is kept once set, so a step started earlier keeps its start. The end
            // time is set only when the step is marked complete.
            if (!currentProcess.EXECUTE_B_DATE.HasValue)
            {
                currentProcess.EXECUTE_B_DATE = DateTime.Now;
            }
            if (isComplted)
            {
                currentProcess.EXECUTE_E_DATE = DateTime.Now;
            }
            if (!isCreate)
            {
                repo.Update(currentProcess);
            }
        }

        private List<inv_adj_status> GenerateStatus(InvAdjEditDTO dto)
        {
            var processes = new List<inv_adj_status>();
            SysCodeSetting sysCodeSetting = new SysCodeSetting(SysCodeSetting.INV_ADJ_STATUS, unity);
            // Reflection over the public fields of InvAdjStatus gives one status row per code.
            // Names containing Part are skipped, so partial statuses get no row.
            var fields = typeof(InvAdjStatus).GetFields();
            foreach (var f in fields)
            {
                if (f.Name.Contains("Part"))
                {
                    continue;
                }
                sys_code_detail detail = new sys_code_detail();
                // For static fields the object passed to GetValue is ignored. The value's text is
                // the system-code key whose SYS_CODE, description and sequence fill the row.
                detail = sysCodeSetting.GetDetail(f.GetValue(f).ToString());
                var process = new inv_adj_status
                {
                    GUID = Guid.NewGuid().ToString("N"),
                    WH_ID = CommonMethod.GetWhGid(unity),
                    ORDER_ID = dto.ADJ_ID,
                    STATUS = int.Parse(detail.SYS_CODE),
                    STATUS_NAME = detail.SYS_CODE_DESCR_CH,
                    SEQ_NO = detail.SEQ_NO
                };
                AutoFillModelData(process);
                processes.Add(process);
            }
            // Also fills the Process cache directly.
            detailStatus = processes;
            return processes;
        }

        private void AutoFillModelData<T>(T invAdjstatus)
        {
            BaseService baseservice = new BaseService();
            baseservice.AutoFillModelData(invAdjstatus);
        }

        /// <summary>
        /// 生成主键
        /// </summary>
        /// <returns></returns>
        private string GeneratedId()
        {
            var next = new NextNumGenService();
            // Takes the next number from the INV_ADJ sequence for the current warehouse.
            return next.GenNextNumStr("INV_ADJ", CommonMethod.GetWh(unity));
        }

        private void DisableDetect()
        {
            // Records the current setting first so Commit can restore it. Calling this again after
            // a Commit records the restored value.
            autoDetect = unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled;
            unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
        }

        public void CheckExist()
        {
            if (order == null)
            {
                throw new BusinessException(C.R("InvAdjService_00004"));
            }
        }

        public void CheckHasDetail()
        {
            if (Details.Count == 0)
            {
                throw new BusinessException(C.R("InvAdjService_00007"));
            }
        }

        private void CheckAdjQty()
        {
            // Example: INV_QTY 5 with DIFF_QTY -7 would take more than exists, so the line fails;
            // an ADJ_QTY below 0 also fails.
            var detail = Details.FirstOrDefault(n => (n.DIFF_QTY < 0 && Math.Abs(n.DIFF_QTY) > n.INV_QTY) || n.ADJ_QTY < 0);
            if (detail != null)
            {
                throw new Exception(string.Format(C.R("InvAdjService_00008"), C.R("LINE_ID"), detail.LINE_ID));
            }
        }

        private void CheckAdjQty(decimal adjQty)
        {
            // Zero and negative quantities are rejected, so an unreceived line can only add stock.
            if (adjQty <= 0)
            {
                throw new Exception(C.R("InvAdjService_00009"));
            }
        }

        private void CheckAdjIsReviewed()
        {
            // Review is required only when setting SYS-10009 is Y for the header's owner;
            // IS_REVIEWED must then be neither N nor empty.
            if (CacheSysSetting.GetSettingValue(unity, "SYS-10009", order.OWNER_ID) == "Y")
            {
                if (order.IS_REVIEWED == "N" || string.IsNullOrEmpty(order.IS_REVIEWED))
                {
                    throw new BusinessException(C.R("InvAdjService_00010"));
                }
            }
        }

        private void CheckOrderStatus()
        {
            // A missing header passes, and a loaded one must still be New.
            if (order != null && order.ADJ_STATUS_SC != InvAdjStatus.New)
            {
                throw new BusinessException(string.Format(C.R("InvAdjService_00011"), order.ADJ_ID));
            }
        }
    
        public void SetIsNotException(bool isException)
        {
            isNotException = isException;
        }

        /// <summary>
        /// 设置子单过滤
        /// </summary>
        /// <param name="filter"></param>
        public void SetDetailFilter(System.Linq.Expressions.Expression<Func<inv_adj_detail, bool>> filter)
        {
            detailFilter = filter;
        }

        /// <summary>
        /// 校验盘点批次是否存在 不存在则抛异常
        /// </summary>
        /// <param name="holds"></param>
        private void CheckHoldExist(List<inv_hold> holds)
        {
            if (isNotException)
            {
                return;
            }
            if (holds == null || !holds.Any())
            {
                throw new BusinessException(C.R("InvAdjService_00012"));
            }
        }

        /// <summary>
        /// 根据调整单明细获取所有盘点数据
        /// </summary>
        /// <param name="details"></param>
        /// <returns></returns>
        private List<inv_hold> GetInvHoldsByAdjDetail(List<inv_adj_detail> details)
        {
            // With no count id or no lines, there are no holds to look up.
            if (order == null || string.IsNullOrWhiteSpace(order.INV_COUNT_ID))
            {
                return new List<inv_hold>();
            }
            if (details == null || !details.Any())
            {
                return new List<inv_hold>();
            }
            // Only holds in the initial or transferred state are candidates.
            var statuss = new List<int> { InvHoldStatus.HoldInitial.Ordinal(), InvHoldStatus.HoldTransfered.Ordinal() };
            var queryModel = new DefaultLambdaExpression<inv_hold>(n => n.EXTERNAL_ORDER_ID == order.INV_COUNT_ID && statuss.Contains(n.HOLD_STATUS_SC));
            queryModel.Append("OWNER_ID", order.OWNER_ID);
            // Each field is matched against the set of values across all lines, not line by line.
            // A hold whose SKU comes from one line and whose location comes from another also
            // matches.
            queryModel.Contains("SKU_ID", details.Select(p => p.SKU_ID).Distinct().ToArray());
            queryModel.Contains("LOT", details.Select(p => p.LOT).Distinct().ToArray());
            queryModel.Contains("LOC", details.Select(p => p.LOC).Distinct().ToArray());
            queryModel.Contains("LPN_ID", details.Select(p => p.LPN_ID).Distinct().ToArray());
            queryModel.Contains("CASE_ID", details.Select(p => p.CASE_ID).Distinct().ToArray());
            return repo.GetQueryableByQuery(queryModel.GetExpression()).ToList();
        }
        #endregion
    }
}
