/*
 * Manages inventory transfer batches: a batch header groups per-owner inventory transfer orders
 * whose EXTERNAL_TRANSFER_ID holds the batch ID. The service creates, edits and copies batches,
 * adds and edits detail lines, and drives allocation, cancel and confirmation through the transfer
 * services it resolves. Stateful methods need Init to load the batch into the order field first;
 * CheckExist enforces this, and the lazy AllProcess and AllDetails caches depend on it. After each
 * operation the header totals are recalculated, and UpdateOrderStatus sets the status and stamps
 * the step row. Multi-step writes wrap inner calls in ProhibitCommit and ResetCommit, then make
 * one final Commit.
 */
using AutoMapper;
using Nest;
using MySqlConnector;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WMS7.Common;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.MobileDTO.Common.Result;
using SCM.WMS7.DTO.MobileDTO.V13;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Other.Options;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.MySql.Model.Models;
using SCM.WMS7.Service.Allocate;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.ApplicationService.Interface;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.KeyedService.Picks;
using SCM.WMS7.Service.Common.OtherService.Models;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.KeyedService;
using SCM.WMS7.Service.Shipping;
using SCM.WMS7.Service.SideWarehouse.Impl.Kitting;
using SCM.WMS7.Service.SideWarehouse.Impl.VAS;
using SCM.WMS7.Service.SideWarehouse.Interface;
using SCM.WMS7.Service.Stock;
using SCM.WMS7.Service.Stock.StockInAsn;
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Xml.Linq;
using Quantum.FrameWorkCore.Dapper;

namespace SCM.WMS7.Service.CustomsDeclaration.IXNOREX
{
    /// <summary>
    /// 库存调拨批次服务
    /// </summary>
    public partial class InvTransferBatchService : BaseService
    {
        /// <summary>
        /// Container used to resolve every collaborating service, both in the constructor and
        /// inside methods such as GetInvTransferQuery and SearchInvTransferPickDetails; it is also
        /// passed to CommonMethod helpers that read the current warehouse.
        /// </summary>
        private Quantum.Framework.IWmsWorkContext unity;
        /// <summary>
        /// Repository for all reads and for Update calls; updates queued through it are persisted
        /// by the unitofWork Commit that ends each public write method.
        /// </summary>
        private CrudRepositoryBase repo;
        /// <summary>
        /// Unit of work shared with the transfer services: Insert adds new rows, ProhibitCommit and
        /// ResetCommit wrap multi-step operations, and Commit persists the pending changes.
        /// </summary>
        private UnitOfWorkWrap<scmwmsContext> unitofWork;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public InvTransferBatchService(Quantum.Framework.IWmsWorkContext unity, CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitofWork)
        {
            // Collaborators are resolved from the container once, and the login user is read at
            // construction. LoginUser and the user stamps in UpdateOrderStatus therefore reflect
            // the session that built this instance.
            this.unity = unity;
            this.repo = repo;
            this.unitofWork = unitofWork;
            this.invTransferAppService = unity.Resolve<InvTransferAppService>();
            // Read once here; GenerateStatusByDefault reads the login user again on its own
            // instead of using this field.
            this._user = UserContext.GetLoginUser();
            this.cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
            this.invTransferServiceNew = unity.Resolve<InvTransferServiceNew>();
            this.relatedData = unity.Resolve<CacheInvTransferRelatedData>();
            this.cacheLocationData = unity.Resolve<CacheLocationData>();
            this.packService = unity.Resolve<ISkuPackService>();
        }

        /// <summary>
        /// 库存调拨批次ID
        /// </summary>
        private string transferBatchId;

        /// <summary>
        /// 库存调拨批次
        /// </summary>
        private inv_transfer_batch order;

        /// <summary>
        /// 是否是新增
        /// </summary>
        private bool isCreate;

        /// <summary>
        /// 库存调拨应用服务
        /// </summary>
        private InvTransferAppService invTransferAppService;

        /// <summary>
        /// 登录用户
        /// </summary>
        private DTO_LOGIN_USER_INFO _user;

        /// <summary>
        /// 货主信息缓存
        /// </summary>
        private CacheOwnerInfo cacheOwnerInfo;

        /// <summary>
        /// 库存调拨单服务
        /// </summary>
        private InvTransferServiceNew invTransferServiceNew;

        /// <summary>
        /// 库存调拨相关数据缓存
        /// </summary>
        private CacheInvTransferRelatedData relatedData;

        /// <summary>
        /// 货位缓存
        /// </summary>
        private CacheLocationData cacheLocationData;

        /// <summary>
        /// 包装服务
        /// </summary>
        private ISkuPackService packService;

        /// <summary>
        /// 登录用户信息
        /// </summary>
        public DTO_LOGIN_USER_INFO LoginUser
        {
            get { return _user; }
        }

        /// <summary>
        /// 库存调拨批次的所有状态
        /// </summary>
        private List<inv_transfer_batch_status> allProcess;

        /// <summary>
        /// 库存调拨批次的所有状态
        /// </summary>
        private List<inv_transfer_batch_status> AllProcess
        {
            get
            {
                // Loaded on first read from the batch's step rows; Reset sets the field back to
                // null, so the next read after Init queries again. Reading it while order is null
                // throws, because order.TRANSFER_BATCH_ID is dereferenced.
                if (allProcess == null)
                {
                    allProcess = GetAllProcess(order.TRANSFER_BATCH_ID);
                }
                return allProcess;
            }
        }

        /// <summary>
        /// 库存调拨批次的所有明细
        /// </summary>
        private List<v_inv_transfer_detail_list> allDetails;

        /// <summary>
        /// 库存调拨批次的所有明细
        /// </summary>
        private List<v_inv_transfer_detail_list> AllDetails
        {
            get
            {
                // Same lazy pattern as AllProcess. The detail view is read once per Init or Reset,
                // and later reads in the same sequence return that list without querying again.
                if (allDetails == null)
                {
                    allDetails = GetInvTransferBatchDetails(order.TRANSFER_BATCH_ID);
                }
                return allDetails;
            }
        }

        /// <summary>
        /// 通过库存调拨批次ID获取所有状态
        /// </summary>
        /// <param name="transferBatchId">库存调拨批次ID.</param>
        /// <returns>所有状态</returns>
        public List<inv_transfer_batch_status> GetAllProcess(string transferBatchId)
        {
            // Step rows store the batch ID in ORDER_ID, as GenerateStatusByDefault writes them,
            // with one row per status that has a step.
            return repo.GetByQuery<inv_transfer_batch_status>(s => s.ORDER_ID == transferBatchId, true);
        }

        /// <summary>
        /// 通过库存调拨批次ID获取所有明细
        /// </summary>
        /// <param name="transferBatchId">库存调拨批次ID.</param>
        /// <returns>所有明细</returns>
        public List<v_inv_transfer_detail_list> GetInvTransferBatchDetails(string transferBatchId)
        {
            // Transfer lines are linked to the batch through their header's EXTERNAL_TRANSFER_ID,
            // which GenerateInvTransfer sets to the batch ID. This returns lines from every
            // owner's transfer in the batch.
            return repo.GetByQuery<v_inv_transfer_detail_list>(s => s.EXTERNAL_TRANSFER_ID == transferBatchId, true, true);
        }

        /// <summary>
        /// 通过库存调拨批次ID获取库存调拨单
        /// </summary>
        /// <param name="transferBatchId">库存调拨批次ID.</param>
        /// <returns>库存调拨单集合</returns>
        public List<inv_transfer> GetInvTransfers(string transferBatchId)
        {
            // Returns every transfer of the batch, whatever its owner or status.
            return repo.GetByQuery<inv_transfer>(s => s.EXTERNAL_TRANSFER_ID == transferBatchId, true);
        }

        /// <summary>
        /// 通过ID获取明细
        /// </summary>
        /// <param name="transferId">库存调拨单ID.</param>
        /// <param name="lineId">明细行ID.</param>
        /// <returns>明细</returns>
        public inv_transfer_detail GetInvTransferDetail(string transferId, decimal lineId)
        {
            // Detail rows have a composite key of transfer ID and line ID.
            return repo.GetByID<inv_transfer_detail>(transferId, lineId);
        }

        /// <summary>
        /// 通过ID获取明细
        /// </summary>
        /// <param name="queryModel">查询模型.</param>
        /// <returns>明细</returns>
        public inv_transfer_detail GetInvTransferDetail(Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel queryModel)
        {
            // Starts from an unfiltered queryable and lets the dynamic QueryModel supply all
            // conditions; FirstOrDefault gives null when nothing matches.
            return (repo.GetQueryableByQuery<inv_transfer_detail>(p => true).Where(queryModel)).FirstOrDefault();
        }

        /// <summary>
        /// 通过ID获取调拨批次
        /// </summary>
        /// <param name="searchParameters">搜索参数.</param>
        /// <returns>调拨批次</returns>
        public List<inv_transfer_batch> GetInvTransferBatchs(SearchParameters searchParameters)
        {
            // Paging, sorting and conditions all come from searchParameters; the other
            // SearchParameters overloads below follow the same pattern.
            return repo.GetByPage<inv_transfer_batch>(searchParameters).ToList();
        }

        /// <summary>
        /// 通过ID获取出库拣货明细
        /// </summary>
        /// <param name="searchParameters">搜索参数.</param>
        /// <returns>出库拣货明细</returns>
        public List<inv_transfer_pick_detail> GetInvTransferPickDetails(SearchParameters searchParameters)
        {
            return repo.GetByPage<inv_transfer_pick_detail>(searchParameters).ToList();
        }

        /// <summary>
        /// 通过ID查询出库拣货明细
        /// </summary>
        /// <param name="queryModel">查询模型.</param>
        /// <returns>出库拣货明细</returns>
        public List<inv_transfer_pick_detail> GetInvTransferPickDetails(QueryModel queryModel)
        {
            return (repo.GetQueryableByQuery<inv_transfer_pick_detail>(p => true)
                .Where(queryModel)).ToList();
        }

        /// <summary>
        /// 批属查询
        /// </summary>
        /// <param name="searchParameters">搜索参数.</param>
        /// <returns>批属</returns>
        public List<lot_attribute_code> GetLotAttributeCodes(SearchParameters searchParameters)
        {

            return repo.GetByPage<lot_attribute_code>(searchParameters).ToList();
        }

        public List<v_inv_transfer_detail_list> GetInvTransferBatchDetails(SearchParameters searchParameters)
        {
            return repo.GetByPage<v_inv_transfer_detail_list>(searchParameters).ToList();
        }

        public List<v_inv_transfer_detail_list> GetInvTransferBatchDetails(QueryModel queryModel)
        {
            return repo.GetQueryableByQuery<v_inv_transfer_detail_list>(p => true).Where(queryModel)
                .ToList();
        }

        /// <summary>
        /// 批属查询
        /// </summary>
        /// <param name="searchParameters">搜索参数.</param>
        /// <returns>批属</returns>
        public List<lot_attribute> GetLotAttributes(SearchParameters searchParameters)
        {

            return repo.GetByPage<lot_attribute>(searchParameters).ToList();
        }

        #region Customer Query

        /// <summary>
        /// 根据库存调拨批次ID查询模型
        /// </summary>
        /// <param name="transferBatchId"></param>
        /// <returns></returns>
        public inv_transfer_batch GetInvTransferBatchById(string transferBatchId)
        {
            // Delegates to the private Get. Unlike Init, this neither sets order nor clears the
            // cached lists.
            var renamingBasis = Get(transferBatchId);
            return renamingBasis;
        }

        #endregion
        /// <summary>
        /// 查询库存数据
        /// </summary>
        /// <param name="serachpara"></param>
        /// <returns></returns>
        public List<InvTransferDataQueryDTO> GetInvTransferQuery(SearchParameters serachpara, string id)
        {
            // Resolved per call; its count helper is used instead of the paged query when only a
            // total is wanted.
            var inventoryQueryService = unity.Resolve<IInventoryQueryService>();
            // Lines already in the batch identified by id. Each becomes an exclusion clause, so
            // inventory rows that exactly match a batch line are left out of the list.
            var transferBatch = GetInvTransferBatchDetails(id);
            StringBuilder queryDetail = new StringBuilder();
            StringBuilder queryDetailCase = new StringBuilder();
            //从原调拨明细获取筛选条件
            if (transferBatch != null && transferBatch.Any())
            {
                // Each clause is true unless all five values match the line. ANDing the clauses
                // drops inventory rows with the same SKU, lot, key lot and location whose
                // available quantity equals that line's TRANSFER_QTY. Two filters are built in
                // parallel. One is double-quoted for the vinventory_std page query. The other is
                // single-quoted, uses the INV_LOT_LOC_LPN_CASE prefix, and computes available
                // quantity as inventory minus allocated, picked, putaway, takeup and hold; it
                // feeds the count query.
                foreach (var item in transferBatch)
                {
                    // Values pass through EscapeSqlValue with the quote character their clause
                    // uses, because the clause is built as raw SQL text.
                    queryDetail.AppendFormat(" (SKU_ID != \"{0}\" OR LOT != \"{1}\" OR KEY_LOT != \"{2}\" OR AVAILABLE_QTY != {3} OR LOC !=\"{4}\" ) AND", EscapeSqlValue(item.SKU_ID, "\""), EscapeSqlValue(item.FROM_LOT, "\""), EscapeSqlValue(item.FROM_KEY_LOT, "\""), item.TRANSFER_QTY, EscapeSqlValue(item.FROM_LOC, "\""));
                    queryDetailCase.AppendFormat(" (INV_LOT_LOC_LPN_CASE.SKU_ID != '{0}' OR INV_LOT_LOC_LPN_CASE.LOT != '{1}' OR INV_LOT_LOC_LPN_CASE.KEY_LOT != '{2}' OR (INV_LOT_LOC_LPN_CASE.INV_QTY-INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY-INV_LOT_LOC_LPN_CASE.PICKED_QTY-INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY-INV_LOT_LOC_LPN_CASE.TAKEUP_QTY-INV_LOT_LOC_LPN_CASE.HOLD_QTY) != {3} OR INV_LOT_LOC_LPN_CASE.LOC !='{4}' ) AND", EscapeSqlValue(item.SKU_ID, "'"), EscapeSqlValue(item.FROM_LOT, "'"), EscapeSqlValue(item.FROM_KEY_LOT, "'"), item.TRANSFER_QTY, EscapeSqlValue(item.FROM_LOC, "'"));
                }
                // Each clause ends with a trailing AND; removing the last one leaves a valid
                // expression. Example: two lines give (A) AND (B) AND, trimmed to (A) AND (B).
                // This runs only when there was at least one line, so an empty batch leaves both
                // filters empty.
                queryDetail.Remove(queryDetail.ToString().LastIndexOf("AND"), 3);
                queryDetailCase.Remove(queryDetailCase.ToString().LastIndexOf("AND"), 3);
            }
            //只查询大于0的
            if (serachpara != null && serachpara.QueryModel != null && serachpara.QueryModel.Items != null)
            {
                // Adds an INV_QTY greater-than-zero condition to the caller's own model, so the
                // passed SearchParameters is changed in place.
                serachpara.QueryModel.Items?.Add(new ConditionItem { Field = "INV_QTY", Method = QueryMethod.GreaterThan, Value = 0 });
            }

            //必须要先算总条数单独查询,和库存调拨接单方法中的相同，影响库存查询接口和库存调拨批次接口
            if (serachpara.PageInfo.IsGetTotalCount && inventoryQueryService.IsCanGetCount(serachpara))
            {
                // When the page asks for a total and the inventory service allows counting, only
                // the count is set on searchParameters, using the single-quoted filter. An empty
                // list comes back and no rows are returned on this call.
                inventoryQueryService.SetVInvLotLocLpnCaseCount(serachpara, queryDetailCase.ToString());
                return new List<InvTransferDataQueryDTO>();
            }

            // Page query over vinventory_std with the double-quoted exclusion filter applied.
            var dbInvData = repo.GetByPage<vinventory_std>(serachpara, queryDetail.ToString(), false).ToList();
            if (dbInvData == null || !dbInvData.Any())
            {
                return new List<InvTransferDataQueryDTO>();
            }
            // Registers SKU rules and SKUs per owner in the cache before mapping, so the GetSku
            // and GetSkuRule lookups in the loop below find preloaded entries.
            foreach (var table in dbInvData.GroupBy(p => p.OWNER_ID).ToDictionary(k => k.Key, v => v.ToList()))
            {
                cacheOwnerInfo.AddSkuRules(table.Key, table.Value.Select(s => s.SKU_ID).ToArray());
                cacheOwnerInfo.AddSkus(table.Key, table.Value.Select(s => s.SKU_ID).ToArray());
            }
            var result = WmsAutoMapper.Mapper.Map<List<vinventory_std>, List<InvTransferDataQueryDTO>>(dbInvData);
            var vendorIds = result.Select(a => a.VENDOR_ID).ToList();
            // One query covers the vendors of the whole page rather than one per row; a row with
            // no matching vendor gets a null VENDOR_NAME.
            var dbVendors = repo.GetByQuery<vendor>(a => vendorIds.Contains(a.VENDOR_ID), true);
            var queryRtn = new List<InvTransferDataQueryDTO>();
            foreach (var item in result)
            {
                // Rows whose SKU is not found or is marked inactive (IS_ACTIVE N) are left out, so
                // the returned list can hold fewer rows than the page read.
                var sku = cacheOwnerInfo.GetSku(item.OWNER_ID, item.SKU_ID, false);
                if (sku == null || sku.IS_ACTIVE == "N")
                {
                    continue;
                }

                item.VENDOR_NAME = dbVendors.FirstOrDefault(a => a.VENDOR_ID == item.VENDOR_ID)?.VENDOR_NAME;
                // Shelf-life fields come from the owner's cached SKU rule; each is null when no
                // rule is cached.
                item.SHELF_LIFE_TYPE_SC = cacheOwnerInfo.GetSkuRule(item.OWNER_ID, item.SKU_ID)?.SHELF_LIFE_TYPE_SC;
                item.SHELF_LIFE_DAYS = cacheOwnerInfo.GetSkuRule(item.OWNER_ID, item.SKU_ID)?.SHELF_LIFE_DAYS;
                item.IS_SHELF_LIFE = cacheOwnerInfo.GetSkuRule(item.OWNER_ID, item.SKU_ID)?.IS_SHELF_LIFE;

                queryRtn.Add(item);
            }

            return queryRtn;

        }

        /// <summary>
        /// 转义拼接到SQL字符串中的值
        /// </summary>
        /// <param name="value">值.</param>
        /// <param name="quote">引号.</param>
        /// <returns>转义后的值</returns>
        private static string EscapeSqlValue(string value, string quote)
        {
            // Null stays null, which string.Format renders as an empty string.
            if (value == null)
            {
                return null;
            }
            // Backslashes are doubled and every occurrence of the given quote is doubled, so a
            // value cannot end the quoted literal. With quote ' the value ab'c becomes ab''c, and
            // a\b becomes a\\b.
            return value.Replace("\\", "\\\\").Replace(quote, quote + quote);
        }


        #region CASE

        /// <summary>
        /// 初始化库存调拨批次
        /// </summary>
        /// <param name="transferBatchId">库存调拨批次ID.</param>
        public void Init(string transferBatchId)
        {
            //如果调拨批次ID不为空且是同一个则返回
            if (!string.IsNullOrEmpty(this.transferBatchId) && this.transferBatchId == transferBatchId)
            {
                // Same non-empty ID as last time: the loaded order and caches are kept, so
                // repeated Init calls with one ID do not reload from the database.
                return;
            }
            this.transferBatchId = transferBatchId;
            if (string.IsNullOrEmpty(transferBatchId))
            {
                // An empty ID only clears the cached lists and returns without loading anything.
                Reset();
                return;
            }

            // Loads the header and hands it to the other overload, which also clears the caches.
            Init(Get(transferBatchId));
        }

        //重置状态
        private void Reset()
        {
            // Clears only the lazy caches, so the next AllDetails or AllProcess read queries again
            // for the current order.
            allDetails = null;
            allProcess = null;
        }

        /// <summary>
        /// 初始化库存调拨批次
        /// </summary>
        /// <param name="order">库存调拨批次.</param>
        public void Init(inv_transfer_batch order)
        {
            // Accepts null: order and transferBatchId both become null, and later CheckExist calls
            // throw. The caches are cleared so they never hold rows of a previously loaded batch.
            this.order = order;
            Reset();
            transferBatchId = order?.TRANSFER_BATCH_ID;
        }

        /// <summary>
        /// 保存库存调拨批次明细
        /// </summary>
        /// <param name="details">明细.</param>
        /// <returns>反馈信息</returns>
        public List<SyncResult> SaveInvTransferInfoDetail(List<InvTransferDetailEditDTO> details)
        {
            // Only a loaded batch in New status accepts new lines; CheckStatus throws otherwise.
            CheckExist();
            CheckStatus();
            var result = new List<SyncResult>();
            //同货主分组
            var ownerGrps = details.GroupBy(p => p.OWNER_ID).ToDictionary(k => k.Key, v => v.ToList());
            // An existing transfer of this batch is reused for an owner only while it is in New
            // status. An owner whose transfer has moved past New gets a fresh transfer below.
            var invTransfers = repo.GetByQuery<inv_transfer>(p => p.EXTERNAL_TRANSFER_ID == this.order.TRANSFER_BATCH_ID
                && ownerGrps.Keys.Contains(p.OWNER_ID)
                && p.TRANSFER_STATUS_SC == InvTransferStatus.New, true);
            // Inner Create and CreateDetails calls run inside this prohibited section, so all
            // owners' lines and the header total are persisted by the single Commit at the end.
            unitofWork.ProhibitCommit();

            foreach (var ownerGrp in ownerGrps)
            {
                var invTransfer = invTransfers.FirstOrDefault(p => p.OWNER_ID == ownerGrp.Key);
                if (invTransfer == null)
                {
                    // The service handles one current transfer at a time, set here by Create for a
                    // new header or by Init for an existing one, before CreateDetails adds the
                    // group's lines to it.
                    var transfer = GenerateInvTransfer(ownerGrp.Key);
                    invTransferServiceNew.Create(transfer);
                }
                else
                {
                    invTransferServiceNew.Init(invTransfer);
                }

                invTransferServiceNew.CreateDetails(ownerGrp.Value);
            }

            //更新拣货单头总库存调拨批次数量
            order.TOTAL_TRANSFER_BATCH_QTY = order.TOTAL_TRANSFER_BATCH_QTY + details.Sum(p => p.TRANSFER_QTY);
            // The header total has just been raised by the new lines' quantities; for example, 20
            // plus lines of 5, 3 and 4 gives 32. Audit fields are filled before the update is
            // queued.
            AutoFillModelData(order);
            repo.Update(order);
            // ResetCommit ends the section opened by ProhibitCommit and must come before the
            // Commit that writes everything.
            unitofWork.ResetCommit();
            unitofWork.Commit();

            // One success entry for the whole batch; exceptions from the calls above propagate
            // instead of being recorded here.
            result.Add(new SyncResult
            {
                IS_OK = OkEnum.Y,
                DATA_ID = order.TRANSFER_BATCH_ID,
                ERROR_MSG = "保存成功".R()
            });

            return result;

        }

        /// <summary>
        /// 生成单据
        /// </summary>
        /// <param name="ownerId">货主</param>
        /// <returns>调拨单</returns>
        private InvTransferEditDTO GenerateInvTransfer(string ownerId)
        {

            // Transfer header defaults match those SetDefault gives batches. EXTERNAL_TRANSFER_ID
            // ties the transfer to the batch, which is how the detail view and GetInvTransfers
            // find it. Owner and SKU owner are both the given owner.
            var invTransfer = new InvTransferEditDTO();
            invTransfer.TRANSFER_MODE_SC = "OrderTransfer";
            invTransfer.TRANSFER_TYPE_SC = "Normal";
            invTransfer.TRANSFER_REASON_SC = "Normal";
            invTransfer.ORDER_FROM_SC = "FromManual";
            invTransfer.EXTERNAL_TRANSFER_ID = order.TRANSFER_BATCH_ID;
            invTransfer.SKU_OWNER_ID = ownerId;
            invTransfer.OWNER_ID = ownerId;

            return invTransfer;
        }

        /// <summary>
        /// 修改保存库存调拨批次明细
        /// </summary>
        /// <param name="detailDto">明细.</param>
        public void EditInvTransferInfoDetail(InvTransferBatchDetailEditDTO detailDto)
        {
            // Needs order loaded by Init, since there is no CheckExist here. The stored line
            // supplies the old quantity used to adjust both the transfer and batch totals.
            var detail = repo.GetByID<inv_transfer_detail>(detailDto.TRANSFER_ID, detailDto.LINE_ID);
            var oldDetailDto = WmsAutoMapper.Mapper.Map<inv_transfer_detail, InvTransferDetailEditDTO>(detail);
            var invTransfer = repo.GetByID<inv_transfer>(detailDto.TRANSFER_ID);
            if (invTransfer != null)
            {
                invTransfer.TOTAL_TRANSFER_QTY = invTransfer.TOTAL_TRANSFER_QTY - oldDetailDto.TRANSFER_QTY;
                invTransfer.TOTAL_TRANSFER_QTY = invTransfer.TOTAL_TRANSFER_QTY + detailDto.TRANSFER_QTY;
            }

            AutoFillModelData(invTransfer);
            repo.Update(invTransfer);

            //更新拣货单头总库存调拨批次数量
            order.TOTAL_TRANSFER_BATCH_QTY = order.TOTAL_TRANSFER_BATCH_QTY - oldDetailDto.TRANSFER_QTY;
            // The batch total gets the same replacement: the old quantity was subtracted on the
            // line above and the edited quantity is added here.
            order.TOTAL_TRANSFER_BATCH_QTY = order.TOTAL_TRANSFER_BATCH_QTY + detailDto.TRANSFER_QTY;

            AutoFillModelData(order);
            repo.Update(order);

            //修改配置属性值           
            oldDetailDto = CommonMethod.MapData(detailDto, oldDetailDto, null, "", false);
            // The edit is merged into the old values, then SetTransferDetailMode copies stored TO_
            // lot values back over them. Those fields keep what the database held rather than what
            // the caller sent.
            SetTransferDetailMode(oldDetailDto);

            // Maps the merged DTO onto the loaded entity so repo.Update writes the changed
            // columns.
            WmsAutoMapper.Mapper.Map<InvTransferDetailEditDTO, inv_transfer_detail>(oldDetailDto, detail);
            AutoFillModelData(detail);
            repo.Update(detail);

            // One commit covers the transfer, batch and line updates; this path does not use
            // ProhibitCommit.
            unitofWork.Commit();

        }

        /// <summary>
        /// 保存调拨明细(新增)
        /// </summary>
        /// <param name="detailDto">明细.</param>
        public void SaveInvTransferDetail(InvTransferBatchDetailEditDTO detailDto)
        {
            // Looks up this owner's open (New) transfer in the batch. It reads order, so the batch
            // must be loaded by Init first.
            var invTransfer = repo.Get<inv_transfer>(p => p.EXTERNAL_TRANSFER_ID == this.order.TRANSFER_BATCH_ID && detailDto.OWNER_ID == p.OWNER_ID && p.TRANSFER_STATUS_SC == InvTransferStatus.New);
            unitofWork.ProhibitCommit();

            // Sets IsNotCheckInv on the transfer service before any line is created.
            invTransferServiceNew.SetOptions(new InvTransferServiceOptions { IsNotCheckInv = true });

            if (invTransfer == null)
            {                
                var transfer = GenerateInvTransfer(detailDto.OWNER_ID);
                invTransferServiceNew.Create(transfer);
            }
            else
            {
                invTransferServiceNew.Init(invTransfer);
            }

            // The batch line DTO is mapped to the transfer line DTO that CreateDetails expects and
            // passed as a one-item list.
            InvTransferDetailEditDTO transferDetailEditDto = WmsAutoMapper.Mapper.Map<InvTransferBatchDetailEditDTO, InvTransferDetailEditDTO>(detailDto);
            invTransferServiceNew.CreateDetails(new List<InvTransferDetailEditDTO> { transferDetailEditDto });

            //更新拣货单头总库存调拨批次数量
            order.TOTAL_TRANSFER_BATCH_QTY = order.TOTAL_TRANSFER_BATCH_QTY + detailDto.TRANSFER_QTY;
            // The header total has risen by this line's quantity and is written in the same commit
            // as the new line.
            AutoFillModelData(order);
            repo.Update(order);

            unitofWork.ResetCommit();
            unitofWork.Commit();

        }

        /// <summary>
        /// 保存库存调拨批次明细(不管新增修改)
        /// </summary>
        /// <param name="detailDto">明细.</param>
        public void SaveInvTransferInfoDetail(InvTransferBatchDetailEditDTO detailDto)
        {
            // Routes by whether a row exists for the given transfer ID and line ID: no row means
            // insert, an existing row means edit.
            var detail = repo.GetByID<inv_transfer_detail>(detailDto.TRANSFER_ID, detailDto.LINE_ID);
            if (detail == null)
            {
                SaveInvTransferDetail(detailDto);
            }
            else
            {
                EditInvTransferInfoDetail(detailDto);
            }
        }

        /// <summary>
        /// 设置调拨明细配置属值
        /// </summary>
        /// <param name="toinvTransferModel"></param>
        private void SetTransferDetailMode(InvTransferDetailEditDTO toinvTransferModel)
        {
            // Reloads the stored line; it is the source of the values copied into
            // toinvTransferModel.
            var invTransferModel = WmsAutoMapper.Mapper.Map<inv_transfer_detail, InvTransferDetailEditDTO>(repo.GetByID<inv_transfer_detail>(toinvTransferModel.TRANSFER_ID, toinvTransferModel.LINE_ID));
            var tempOwnerId = invTransferModel.OWNER_ID;
            // The SKU is looked up under SKU_OWNER_ID when that is set and differs from OWNER_ID,
            // and under OWNER_ID otherwise.
            if (!string.IsNullOrWhiteSpace(invTransferModel.SKU_OWNER_ID) && invTransferModel.SKU_OWNER_ID != tempOwnerId)
            {
                tempOwnerId = invTransferModel.SKU_OWNER_ID;
            }
            var skuModel = repo.GetByID<sku>(tempOwnerId, invTransferModel.SKU_ID);
            List<lot_template_detail> ltds = new List<lot_template_detail>();
            // Without a lot template, ltds stays empty and nothing is copied.
            if (!string.IsNullOrEmpty(skuModel.LOT_TEMPLATE_ID))
            {
                // Reads up to 200 rows of the SKU's lot template, only those marked web-visible
                // (LOT_ATTR_WEB_VISIBLE Y).
                var sp = CommonMethod.BuildSearchParameters(200);
                sp.QueryModel.Items.Add(new ConditionItem { Field = nameof(skuModel.LOT_TEMPLATE_ID), Method = QueryMethod.Equal, Value = skuModel.LOT_TEMPLATE_ID });
                sp.QueryModel.Items.Add(new ConditionItem { Field = "LOT_ATTR_WEB_VISIBLE", Method = QueryMethod.Equal, Value = "Y" });
                ltds = repo.GetByPage<lot_template_detail>(sp).ToList();

            }
            // Candidate target properties are every InvTransferDetailEditDTO property whose name
            // contains TO_.
            var properties = typeof(InvTransferDetailEditDTO).GetProperties().Where(w => w.Name.Contains("TO_")).ToList();
            foreach (var lotTempModel in ltds)
            {
                // Web-visible attributes other than SKU_PACK are skipped. Since the query above
                // loads only web-visible rows, a SKU_PACK row is the only kind that reaches the
                // copy.
                if (lotTempModel.LOT_ATTR_WEB_VISIBLE == "Y" && lotTempModel.LOT_ATTR_FIELD != "SKU_PACK")
                {
                    continue;
                }
                var temppds = properties.Where(w => w.Name.Contains(lotTempModel.LOT_ATTR_FIELD)).OrderBy(o => o.Name).ToList();
                // When no TO_ property name contains SKU_PACK, the pack attribute falls back to
                // properties containing TO_PACK_ID.
                if ((temppds == null || temppds.Count < 1) && lotTempModel.LOT_ATTR_FIELD == "SKU_PACK")
                {
                    temppds = properties.Where(w => w.Name.Contains("TO_PACK_ID")).OrderBy(o => o.Name).ToList();
                }

                foreach (var pd in temppds)
                {
                    var value = pd.GetValue(invTransferModel, null);
                    // Only non-null, non-empty stored values overwrite the target; a blank stored
                    // value leaves the edited value in place.
                    if (value != null && value.ToString() != "")
                    {
                        pd.SetValue(toinvTransferModel, value);
                    }
                }
            }
        }

        /// <summary>
        /// 通过ID获取明细
        /// </summary>
        /// <param name="transferBatchId">库存调拨批次ID.</param>
        /// <returns>库存调拨批次</returns>
        private inv_transfer_batch Get(string transferBatchId)
        {
            return repo.GetByID<inv_transfer_batch>(transferBatchId);
        }

        /// <summary>
        /// 检查OMS订单是否重复
        /// </summary>
        /// <param name="omsTransferId">OMS调拨单ID.</param>
        /// <exception cref="BusinessException"></exception>
        private void CheckOmsOrderDuplicate(string omsTransferId)
        {
            // An empty OMS ID skips the check, so batches without one, including copies, which
            // clear it, are never compared.
            if (string.IsNullOrEmpty(omsTransferId))
            {
                return;
            }

            // Any existing batch with the same OMS transfer ID, in any status, blocks the new one.
            var data = repo.GetQueryableByQuery<inv_transfer_batch>(g => g.OMS_TRANSFER_ID == omsTransferId).Any();
            if (data)
            {
                throw new BusinessException(string.Format("InvTransferServiceNew_00011".R(), "OMS_TRANSFER_ID".R(), omsTransferId), "INVTRANSFER000001");
            }
        }

        /// <summary>
        /// 生成ID
        /// </summary>
        /// <returns></returns>
        private string GenerateId()
        {
            // IDs come from the INV_TRANSFER_BATCH number sequence, scoped by the current
            // warehouse read through the container.
            NextNumGenService nextNumGenService = NextNumGenService.GetInstance();
            return nextNumGenService.GenNextNumStr("INV_TRANSFER_BATCH", CommonMethod.GetWh(unity));
        }

        private void GenerateOrder(InvTransferBatchEditDTO dto)
        {
            // Replaces the order field, so after Create this service works on the new batch rather
            // than any batch loaded earlier.
            order = WmsAutoMapper.Mapper.Map<InvTransferBatchEditDTO, inv_transfer_batch>(dto);
            order.TRANSFER_BATCH_ID = GenerateId();
            // Status is always New here, whatever the DTO carried.
            order.TRANSFER_BATCH_STATUS_SC = InvTransferStatus.New;
            SetDefault(order);
            CommonMethod.ConvertNULL(order, true);
            CommonMethod.AutoFillModelData(order, unity);
            AutoFillModelData(order);

            order.TRANSFER_BATCH_DATE = DateTime.Now;
        }

        /// <summary>
        /// 设置默认值
        /// </summary>
        /// <param name="order"></param>
        private void SetDefault(inv_transfer_batch order)
        {
            // Only empty fields get defaults; values that came from the DTO are kept.
            if (string.IsNullOrEmpty(order.TRANSFER_BATCH_MODE_SC))
            {
                order.TRANSFER_BATCH_MODE_SC = "OrderTransfer";
            }
            if (string.IsNullOrEmpty(order.TRANSFER_BATCH_TYPE_SC))
            {
                order.TRANSFER_BATCH_TYPE_SC = "Normal";
            }
            if (string.IsNullOrEmpty(order.TRANSFER_BATCH_REASON_SC))
            {
                order.TRANSFER_BATCH_REASON_SC = "Normal";
            }
            if (string.IsNullOrEmpty(order.ORDER_FROM_SC))
            {
                order.ORDER_FROM_SC = "FromManual";
            }
        }
        private List<inv_transfer_batch_status> GenerateStatusByDefault()
        {
            var user = UserContext.GetLoginUser();
            var whgid = CommonMethod.GetWhGid(unity);

            var results = new List<inv_transfer_batch_status>();
            // Reads the public fields of InvTransferStatus by reflection and orders them by
            // numeric value. GetValue ignores its argument for these constant fields, and each
            // value must convert to an int.
            var allStatus = typeof(InvTransferStatus).GetFields().OrderBy(o => Convert.ToInt32(o.GetValue(o.Name))).ToList();
            var sysCodeDic = CommonMethod.GetSysCodeDictonary("TransferStatus", unity);

            // SEQ_NO rises by 10 in status order; for example, if the kept fields were New,
            // Allocated and Confirmed, their rows would get 10, 20 and 30.
            int index = 10;
            foreach (var item in allStatus)
            {
                // Partial states, whose names contain Part, get no step row. UpdateOrderStatus
                // must therefore be called with a full status such as Allocated or Confirmed.
                if (item.Name.Contains("Part"))
                {
                    continue;
                }
                var status = new inv_transfer_batch_status();
                status.GUID = Guid.NewGuid().ToString("N");
                status.ORDER_ID = order.TRANSFER_BATCH_ID;
                status.SEQ_NO = index;
                status.STATUS = int.Parse(item.GetValue(item.Name).ToString());
                status.STATUS_NAME = sysCodeDic[item.GetValue(item.Name).ToString()];
                status.WH_ID = whgid;
                // Steps whose value is at or below the header's current status are stamped as done
                // by the current user. For a new batch in New status, only steps not above New are
                // stamped.
                if (int.Parse(item.GetValue(item.Name).ToString()) <= order.TRANSFER_BATCH_STATUS_SC)
                {
                    status.EXECUTE_BY = user.UserID;
                    status.EXECUTE_B_DATE = DateTime.Now;
                    status.EXECUTE_E_DATE = DateTime.Now;
                }
                AutoFillModelData(status);
                results.Add(status);
                index += 10;
            }
            return results;
        }

        /// <summary>
        /// 新增库存调拨批次
        /// </summary>
        /// <param name="dto">库存调拨批次.</param>
        /// <returns>ID</returns>
        public string Create(InvTransferBatchEditDTO dto)
        {
            isCreate = true;
            // Runs before any ID is generated, so a duplicate OMS ID stops creation with nothing
            // built.
            CheckOmsOrderDuplicate(dto.OMS_TRANSFER_ID);
            GenerateOrder(dto);
            // The new step rows become the AllProcess cache directly, so status updates later in
            // the same instance use them without a query.
            var allProcess = GenerateStatusByDefault();
            this.allProcess = allProcess;
            // The flow JSON lists every step except New, Cancelled and Closed, in SEQ_NO order. A
            // step is Complete when both begin and end dates are set, New when it has no begin
            // date, and Processing otherwise. For a new batch, stamped steps show Complete and the
            // rest New.
            order.INV_TRANSFER_BATCH_OPERATION_FLOW = JsonConvert.JsonSerializer(allProcess.Where(w =>
                    !new List<int>() { CommonStatus.New, CommonStatus.Cancelled, CommonStatus.Closed }.Contains(w.STATUS)).OrderBy(o => o.SEQ_NO)
                .Select(s => new FlowJsonDTO()
                {
                    ID = s.ORDER_ID,
                    STEP = s.STATUS,
                    STEP_NAME = s.STATUS_NAME,
                    STATUS = s.EXECUTE_B_DATE != null && s.EXECUTE_E_DATE != null
                        ? ProcessStatus.Complete
                        : (s.EXECUTE_B_DATE == null ? ProcessStatus.New : ProcessStatus.Processing),
                    SEQ_NO = s.SEQ_NO
                }).ToList(), false);

            // Header and step rows are inserted and committed together. When Copy calls this
            // inside its ProhibitCommit section, this Commit runs inside that section.
            unitofWork.Insert(order, null);
            unitofWork.Insert(allProcess);
            unitofWork.Commit();

            return order.TRANSFER_BATCH_ID;
        }

        /// <summary>
        /// 编辑库存调拨批次
        /// </summary>
        /// <param name="dto">库存调拨批次.</param>
        /// <returns>ID</returns>
        public string Edit(InvTransferBatchEditDTO dto)
        {
            // Edits are allowed only on a loaded batch in New status.
            CheckExist();
            CheckStatus();
            // The ERP location comparison must run before the mapping below, which would make
            // order equal to dto and hide the change.
            if(dto.FROM_ERP_LOC != order.FROM_ERP_LOC || dto.TO_ERP_LOC != order.TO_ERP_LOC)
            {
                // Pushes the new ERP locations onto every stored line of the batch before the
                // header itself changes.
                UpdateDetailLoc(dto);
            }
            WmsAutoMapper.Mapper.Map(dto, order);
            // A status of 0 after mapping is set back to New.
            if(order.TRANSFER_BATCH_STATUS_SC == 0)
            {
                order.TRANSFER_BATCH_STATUS_SC = InvTransferStatus.New;
            }
            AutoFillModelData(order);
            repo.Update(order);
            unitofWork.Commit();

            return order.TRANSFER_BATCH_ID;
        }

        private void UpdateDetailLoc(InvTransferBatchEditDTO dto)
        {
            // The detail view only supplies transfer IDs; relatedData.Fill then loads the stored
            // detail entities of those transfers into dbDetails so they can be updated.
            var details = GetInvTransferBatchDetails(order.TRANSFER_BATCH_ID);
            if(details == null || !details.Any())
            {
                return;
            }
            var dbDetails = new List<inv_transfer_detail>();
            relatedData.Fill(details.Select(p=>p.TRANSFER_ID).Distinct().ToList(), new List<inv_transfer>(), null, dbDetails, null, null, null, null);
            if(dbDetails == null || !dbDetails.Any())
            {
                return;
            }
            foreach(var dbDetail in dbDetails)
            {
                // FROM_LOT_ATTR05 and TO_LOT_ATTR05 carry the batch's ERP locations on each line;
                // GetInfoBySkuId filters inventory on LOT_ATTR05 against FROM_ERP_LOC.
                dbDetail.FROM_LOT_ATTR05 = dto.FROM_ERP_LOC;
                dbDetail.TO_LOT_ATTR05 = dto.TO_ERP_LOC;
                AutoFillModelData(dbDetail);
                repo.Update(dbDetail);
            }
        }

        /// <summary>
        /// 判定是否存在
        /// </summary>
        public void CheckExist()
        {
            // order is null when Init was not called, was given an empty ID, or found no batch.
            if (order == null)
            {
                throw new BusinessException("数据不存在或已删除,请检查！".R());
            }
        }

        /// <summary>
        /// 检查状态
        /// </summary>
        private void CheckStatus()
        {
            // Only New batches may be edited or take new lines; partially allocated batches are
            // rejected as well.
            if (order.TRANSFER_BATCH_STATUS_SC != InvTransferStatus.New)
            {
                throw new BusinessException("非开放状态,不允许操作,请检查!".R());
            }
        }

        private void CheckDetailsExists(List<v_inv_transfer_detail_list> details)
        {
            if (details == null || !details.Any())
            {
                throw new BusinessException("未查询到符合条件的明细,请检查!".R());
            }

        }

        private void CheckDetailsStatus(List<v_inv_transfer_detail_list> details, params int[] status)
        {
            // Stops at the first line whose status fails; callers catch the exception per transfer
            // group.
            foreach (var detail in details)
            {
                CheckDetailStatus(detail, status);
            }
        }

        /// <summary>
        /// 删除库存调拨批次明细
        /// </summary>
        /// <param name="details">明细.</param>
        /// <returns>反馈信息</returns>
        public List<SyncResult> DeleteInvTransferBatchDetail(List<v_inv_transfer_detail_list> details)
        {
            // No header status check here; each transfer group's lines must be New, which is
            // checked inside the loop.
            CheckExist();

            CheckDetailsExists(details);
            var syncResults = new List<SyncResult>();
            // Lines are handled per transfer. A failure in one group is logged and reported in
            // that group's result while the others continue, so the returned list has one entry
            // per transfer.
            foreach (var tableGrp in details.GroupBy(p => p.TRANSFER_ID).ToDictionary(k => k.Key, v => v.ToList()))
            {
                var lineIds = tableGrp.Value.Select(p => p.LINE_ID).Distinct().ToList();
                var result = new SyncResult
                {
                    IS_OK = OkEnum.N,
                    DATA_ID = tableGrp.Key,
                    DATA_LINE_ID = string.Join(",", lineIds)
                };
                try
                {
                    CheckDetailsStatus(tableGrp.Value, InvTransferStatus.New);
                    invTransferAppService.DeleteDetails(tableGrp.Key, lineIds);
                    result.IS_OK = OkEnum.Y;
                    result.ERROR_MSG = "删除成功";
                }
                catch (Exception ex)
                {
                    LogEx.LogError(tableGrp.Key, ex);
                    result.ERROR_MSG = ex.Message;
                }
                syncResults.Add(result);

            }
            // The header total is set to the sum over AllDetails, which reads the view once per
            // Init.
            order.TOTAL_TRANSFER_BATCH_QTY = AllDetails.Sum(p => p.TRANSFER_QTY);
            unitofWork.Commit();
            return syncResults;

        }

        /// <summary>
        /// 判定头状态
        /// </summary>
        /// <param name="status">状态信息.</param>
        /// <exception cref="BusinessException"></exception>
        private void CheckOrderStatus(params int[] status)
        {

            // A Closed header is always rejected, even when Closed is among the allowed statuses.
            if (order.TRANSFER_BATCH_STATUS_SC.Equals(CommonStatus.Closed))
            {
                throw new BusinessException(string.Format("{0}," + "VAS_000266".R(), order.TRANSFER_BATCH_ID));
            }
            // An empty list allows any status other than Closed; otherwise the message lists the
            // allowed statuses by their system-code names.
            if (status.Length > 0 && !status.Contains(order.TRANSFER_BATCH_STATUS_SC))
            {
                var sys = new SysCodeSetting(SysCodeSetting.TRANSFER_STATUS);
                throw new BusinessException(string.Format("VAS_000013".R(), string.Join(",", status.Select(n => { return sys.GetDetailName(n.ToString()); }))));
            }
        }

        /// <summary>
        /// 判定明细状态
        /// </summary>
        /// <param name="status">状态信息.</param>
        /// <exception cref="BusinessException"></exception>
        private void CheckDetailStatus(v_inv_transfer_detail_list detail, params int[] status)
        {
            // As in CheckOrderStatus, a Closed line is rejected before the allowed-status list is
            // checked.
            if (detail.TRANSFER_STATUS_SC.Equals(CommonStatus.Closed))
            {
                throw new BusinessException(string.Format("明细{0}-{1}为[关闭]状态,不能操作", detail.TRANSFER_ID, detail.LINE_ID).R());
            }
            if (status.Length > 0 && !status.Contains(detail.TRANSFER_STATUS_SC))
            {
                var sys = new SysCodeSetting(SysCodeSetting.TRANSFER_STATUS);
                throw new BusinessException(string.Format("明细{0}-{1}不是[{2}]状态,不能操作", detail.TRANSFER_ID, detail.LINE_ID, string.Join(",", status.Select(n => { return sys.GetDetailName(n.ToString()); }))).R());
            }
        }

        /// <summary>
        /// 明细分配
        /// </summary>
        /// <param name="details">明细.</param>
        /// <returns>反馈信息</returns>
        public List<SyncResult> DetailAllocate(List<v_inv_transfer_detail_list> details)
        {
            CheckExist();
            // Allocation is allowed from New or either partial state; a fully Allocated or
            // Confirmed header is rejected.
            CheckOrderStatus(InvTransferStatus.New, InvTransferStatus.PartAllocated, InvTransferStatus.PartConfirmed);

            CheckDetailsExists(details);
            var syncResults = new List<SyncResult>();
            foreach (var tableGrp in details.GroupBy(p => p.TRANSFER_ID).ToDictionary(k => k.Key, v => v.ToList()))
            {
                var lineIds = tableGrp.Value.Select(p => p.LINE_ID).Distinct().ToList();
                var result = new SyncResult
                {
                    IS_OK = OkEnum.N,
                    DATA_ID = tableGrp.Key,
                    DATA_LINE_ID = string.Join(",", lineIds)
                };
                try
                {
                    // Line statuses are checked per group, so a line in the wrong state fails only
                    // its own transfer.
                    CheckDetailsStatus(tableGrp.Value, InvTransferStatus.New, InvTransferStatus.PartAllocated, InvTransferStatus.PartConfirmed);
                    // The named allocation strategy is set on the service before each group's
                    // allocation.
                    invTransferAppService.SetOptions(new InvTransferServiceOptions
                    {
                        CustomerProcessInvsByAllocateStrategyId = "库存调拨单分配策略"
                    });                    
                    invTransferAppService.AllocateByLineIds(tableGrp.Key, lineIds);

                    result.IS_OK = OkEnum.Y;
                    result.ERROR_MSG = "分配成功";
                }
                catch (Exception ex)
                {
                    LogEx.LogError(tableGrp.Key, ex);
                    result.ERROR_MSG = ex.Message;
                }
                syncResults.Add(result);

            }

            // Header totals and status are recalculated once after all groups, whatever their
            // outcome, and committed together with the group work.
            UpdateOrder(InvTransferStatus.Allocated, true);
            unitofWork.Commit();
            return syncResults;
        }

        /// <summary>
        /// 更新头
        /// </summary>
        /// <param name="currentStatus">当前状态.</param>
        /// <param name="IsForward">是否向前推进.</param>
        public void UpdateOrder(int currentStatus, bool IsForward = true)
        {
            // Both totals are summed from the lazy AllDetails list; TOTAL_TRANSFER_BATCH_QTY
            // itself is not recomputed here.
            order.TOTAL_TRANSFER_BATCH_CONFIRM_QTY = AllDetails.Sum(p => p.TRANSFER_CONFIRM_QTY);
            order.TOTAL_TRANSFER_BATCH_ALLOCATED_QTY = AllDetails.Sum(p => p.TRANSFER_ALLOCATED_QTY);
            UpdateOrderStatus(currentStatus, IsForward);

        }

        /// <summary>
        /// 更新头-提交
        /// </summary>
        /// <param name="currentStatus">当前状态.</param>
        /// <param name="IsForward">是否向前推进.</param>
        public void UpdateOrderCommit(int currentStatus, bool IsForward = true)
        {
            UpdateOrder(currentStatus, IsForward);
            unitofWork.Commit();
        }

        /// <summary>
        /// 更新头状态
        /// </summary>
        /// <param name="step">状态.</param>
        /// <param name="IsForward">是否向前推进.</param>
        /// <exception cref="BusinessException"></exception>
        private void UpdateOrderStatus(int step, bool IsForward = true)
        {
            // The step must have a status row. Partial statuses have none, because
            // GenerateStatusByDefault skips them, so passing one throws.
            var current = AllProcess.FirstOrDefault(s => s.STATUS == step);
            if (current == null)
            {
                throw new BusinessException(string.Format("VAS_000025".R(), step));
            }
            var needToStatus = false;
            var needToDeepClear = false;

            // title keeps the status from before recalculation; a change from it is what starts
            // the step's begin stamp below.
            var title = order.TRANSFER_BATCH_STATUS_SC;

            // Header status follows the quantities alone, with confirmed checked before allocated.
            // Example: total 100, confirmed 0, allocated 40 gives PartAllocated; confirmed 40
            // gives PartConfirmed however much is allocated; confirmed 100 gives Confirmed.
            if (order.TOTAL_TRANSFER_BATCH_CONFIRM_QTY > 0 && order.TOTAL_TRANSFER_BATCH_CONFIRM_QTY >= order.TOTAL_TRANSFER_BATCH_QTY)
            {
                order.TRANSFER_BATCH_STATUS_SC = InvTransferStatus.Confirmed;
            }
            else if (order.TOTAL_TRANSFER_BATCH_CONFIRM_QTY > 0)
            {
                order.TRANSFER_BATCH_STATUS_SC = InvTransferStatus.PartConfirmed;
            }
            else if (order.TOTAL_TRANSFER_BATCH_ALLOCATED_QTY > 0 && order.TOTAL_TRANSFER_BATCH_ALLOCATED_QTY
                    >= order.TOTAL_TRANSFER_BATCH_QTY)
            {
                order.TRANSFER_BATCH_STATUS_SC = InvTransferStatus.Allocated;
            }
            else if (order.TOTAL_TRANSFER_BATCH_ALLOCATED_QTY > 0)
            {
                order.TRANSFER_BATCH_STATUS_SC = InvTransferStatus.PartAllocated;
            }
            else
            {
                order.TRANSFER_BATCH_STATUS_SC = InvTransferStatus.New;
            }
            // needToStatus decides whether the step is finished. Confirmed finishes when confirmed
            // covers the total; Allocated finishes when allocated plus confirmed does, so total
            // 100 with 60 allocated and 40 confirmed finishes it. Any other step finishes at once.
            // needToDeepClear is true when nothing remains for the step.
            switch (step)
            {
                case InvTransferStatus.Confirmed:
                    needToStatus = order.TOTAL_TRANSFER_BATCH_CONFIRM_QTY > 0 && order.TOTAL_TRANSFER_BATCH_CONFIRM_QTY >= order.TOTAL_TRANSFER_BATCH_QTY;
                    needToDeepClear = order.TOTAL_TRANSFER_BATCH_CONFIRM_QTY == 0;
                    break;
                case InvTransferStatus.Allocated:
                    needToStatus = (order.TOTAL_TRANSFER_BATCH_CONFIRM_QTY + order.TOTAL_TRANSFER_BATCH_ALLOCATED_QTY) > 0 && (order.TOTAL_TRANSFER_BATCH_CONFIRM_QTY + order.TOTAL_TRANSFER_BATCH_ALLOCATED_QTY) >= order.TOTAL_TRANSFER_BATCH_QTY;
                    needToDeepClear = (order.TOTAL_TRANSFER_BATCH_CONFIRM_QTY + order.TOTAL_TRANSFER_BATCH_ALLOCATED_QTY) == 0;
                    break;
                default:
                    needToStatus = true;
                    break;
            }

            // The begin date is set only once, and only when the header status actually changed in
            // this call.
            if (current.EXECUTE_B_DATE == null || current.EXECUTE_B_DATE == DateTime.MinValue)
            {
                if (title != order.TRANSFER_BATCH_STATUS_SC)
                {
                    current.EXECUTE_B_DATE = DateTime.Now;
                    current.EXECUTE_BY = LoginUser.UserID;
                }
            }
            if (needToStatus)
            {
                current.EXECUTE_E_DATE = DateTime.Now;
                current.EXECUTE_BY = LoginUser.UserID;
            }

            // Going backwards clears the end date and executor. When the step's quantity fell to
            // zero, the begin date is cleared too, so the step reads as not started.
            if (!IsForward)
            {
                current.EXECUTE_E_DATE = null;
                current.EXECUTE_BY = null;
                if (needToDeepClear)
                {
                    current.EXECUTE_B_DATE = null;
                    current.EXECUTE_BY = null;
                }
            }
            current.UPDATED_DATE = DateTime.Now;
            current.UPDATED_BY = LoginUser.UserID;
            // Both rows are only queued for update; the caller's Commit writes them.
            repo.Update(current);
            repo.Update(order);
        }

        private void CheckDetailsExists(List<ShippingPickDetailQueryDTO> pickList)
        {
            if (pickList == null || !pickList.Any())
            {
                throw new BusinessException("未查询到符合条件的明细,请检查!".R());
            }
        }

        /// <summary>
        /// 手工分配
        /// </summary>
        /// <returns></returns>
        public List<SyncResult> ManualAllocate(string transferid, decimal transferLineId, List<ShippingPickDetailQueryDTO> pickList)
        {
            CheckExist();
            CheckOrderStatus(InvTransferStatus.New, InvTransferStatus.PartAllocated, InvTransferStatus.PartConfirmed);

            CheckDetailsExists(pickList);
            var syncResults = new List<SyncResult>();
            // A single result keyed by the batch, with the transfer and line joined as
            // transfer|line, for example T1|3.
            var result = new SyncResult
            {
                IS_OK = OkEnum.N,
                DATA_ID = order.TRANSFER_BATCH_ID,
                DATA_LINE_ID = string.Format("{0}|{1}", transferid, transferLineId)
            };
            try
            {
                // Points the transfer service at this transfer, then allocates the given pick rows
                // to the given line.
                invTransferServiceNew.Init(transferid);
                invTransferServiceNew.ManualAllocate(pickList, transferLineId);

                result.IS_OK = OkEnum.Y;
                result.ERROR_MSG = "分配成功";
            }
            catch (Exception ex)
            {
                LogEx.LogError(order.TRANSFER_BATCH_ID, ex);
                result.ERROR_MSG = ex.Message;
            }
            syncResults.Add(result);


            // The header is recalculated and committed even when the manual allocation failed; the
            // failure appears only in the result.
            UpdateOrder(InvTransferStatus.Allocated, true);
            unitofWork.Commit();
            return syncResults;
        }

        /// <summary>
        /// 明细取消分配
        /// </summary>
        /// <param name="picks">拣货信息.</param>
        /// <returns>反馈信息</returns>
        public List<SyncResult> DetailCancelAllocate(List<inv_transfer_pick_detail> picks)
        {
            CheckExist();
            // Cancel and confirm need stock allocated on the header: PartAllocated, Allocated or
            // PartConfirmed.
            CheckOrderStatus(InvTransferStatus.PartAllocated, InvTransferStatus.Allocated, InvTransferStatus.PartConfirmed);
            var syncResults = new List<SyncResult>();
            foreach (var pickGrp in picks.GroupBy(p => p.TRANSFER_ID).ToDictionary(k => k.Key, v => v.ToList()))
            {
                var lineIds = pickGrp.Value.Select(p => p.LINE_ID).Distinct().ToList();
                var result = new SyncResult
                {
                    IS_OK = OkEnum.N,
                    DATA_ID = pickGrp.Key,
                    DATA_LINE_ID = string.Join(",", lineIds)
                };
                try
                {
                    // Only the pick rows passed in, by GUID, are cancelled; lineIds serve only the
                    // result entry.
                    invTransferAppService.CancelTransferAllocateAsPossible(pickGrp.Key, null, pickGrp.Value.Select(p => p.GUID).Distinct().ToList());
                    result.IS_OK = OkEnum.Y;
                    result.ERROR_MSG = "取消分配成功";
                }
                catch (Exception ex)
                {
                    LogEx.LogError(pickGrp.Key, ex);
                    result.ERROR_MSG = ex.Message;
                }
                syncResults.Add(result);

            }
            // Called with Allocated and IsForward false, so the Allocated step loses its end
            // stamp. If nothing stays allocated or confirmed, it also loses its begin stamp.
            UpdateOrder(InvTransferStatus.Allocated, false);
            unitofWork.Commit();
            return syncResults;

        }

        /// <summary>
        /// 明细确认
        /// </summary>
        /// <param name="picks">拣货信息.</param>
        /// <returns>反馈信息</returns>
        public List<SyncResult> DetailConfirm(List<inv_transfer_pick_detail> picks)
        {
            CheckExist();
            CheckOrderStatus(InvTransferStatus.PartAllocated, InvTransferStatus.Allocated, InvTransferStatus.PartConfirmed);
            var syncResults = new List<SyncResult>();
            foreach (var pickGrp in picks.GroupBy(p => p.TRANSFER_ID).ToDictionary(k => k.Key, v => v.ToList()))
            {
                var lineIds = pickGrp.Value.Select(p => p.LINE_ID).Distinct().ToList();
                var result = new SyncResult
                {
                    IS_OK = OkEnum.N,
                    DATA_ID = pickGrp.Key,
                    DATA_LINE_ID = string.Join(",", lineIds)
                };
                try
                {
                    // Confirms only the passed pick rows, by GUID, within each transfer.
                    invTransferAppService.TransferConfirmAsPossible(pickGrp.Key, null, pickGrp.Value.Select(p => p.GUID).Distinct().ToList());
                    result.IS_OK = OkEnum.Y;
                    result.ERROR_MSG = "确认成功";
                }
                catch (Exception ex)
                {
                    LogEx.LogError(pickGrp.Key, ex);
                    result.ERROR_MSG = ex.Message;
                }
                syncResults.Add(result);

            }
            // The Confirmed step moves forward; it finishes only when confirmed quantity covers
            // the batch total.
            UpdateOrder(InvTransferStatus.Confirmed, true);
            unitofWork.Commit();
            return syncResults;

        }

        /// <summary>
        /// 分配
        /// </summary>
        /// <param name="details">明细.</param>
        /// <returns>反馈信息</returns>
        public List<SyncResult> Allocate(List<v_inv_transfer_detail_list> details)
        {
            CheckExist();
            // Unlike DetailAllocate, there is no per-line status check: each whole transfer is
            // allocated as far as stock allows, whatever lines were passed.
            CheckOrderStatus(InvTransferStatus.PartAllocated, InvTransferStatus.New, InvTransferStatus.PartConfirmed);
            var syncResults = new List<SyncResult>();
            foreach (var tableGrp in details.GroupBy(p => p.TRANSFER_ID).ToDictionary(k => k.Key, v => v.ToList()))
            {
                var lineIds = tableGrp.Value.Select(p => p.LINE_ID).Distinct().ToList();
                var result = new SyncResult
                {
                    IS_OK = OkEnum.N,
                    DATA_ID = tableGrp.Key,
                    DATA_LINE_ID = string.Join(",", lineIds)
                };
                try
                {
                    invTransferAppService.SetOptions(new InvTransferServiceOptions
                    {
                        CustomerProcessInvsByAllocateStrategyId = "库存调拨单分配策略"
                    });                    
                    // Allocates the whole transfer; lineIds only label the result.
                    invTransferAppService.TransferAllocateAsPossible(tableGrp.Key);

                    result.IS_OK = OkEnum.Y;
                    result.ERROR_MSG = "分配成功";
                }
                catch (Exception ex)
                {
                    LogEx.LogError(tableGrp.Key, ex);
                    result.ERROR_MSG = ex.Message;
                }
                syncResults.Add(result);

            }
            UpdateOrder(InvTransferStatus.Allocated, true);
            unitofWork.Commit();
            return syncResults;
        }

        /// <summary>
        /// 确认
        /// </summary>
        /// <param name="picks">拣货信息.</param>
        /// <returns>反馈信息</returns>
        public List<SyncResult> Confirm(List<inv_transfer_pick_detail> picks)
        {
            CheckExist();
            CheckOrderStatus(InvTransferStatus.PartAllocated, InvTransferStatus.Allocated, InvTransferStatus.PartConfirmed);
            var syncResults = new List<SyncResult>();
            foreach (var tableGrp in picks.GroupBy(p => p.TRANSFER_ID).ToDictionary(k => k.Key, v => v.ToList()))
            {
                var lineIds = tableGrp.Value.Select(p => p.LINE_ID).Distinct().ToList();
                var result = new SyncResult
                {
                    IS_OK = OkEnum.N,
                    DATA_ID = tableGrp.Key,
                    DATA_LINE_ID = string.Join(",", lineIds)
                };
                try
                {
                    // Confirms the whole transfer, not just the passed picks.
                    invTransferAppService.TransferConfirmAsPossible(tableGrp.Key);

                    result.IS_OK = OkEnum.Y;
                    result.ERROR_MSG = "分配成功";
                }
                catch (Exception ex)
                {
                    LogEx.LogError(tableGrp.Key, ex);
                    result.ERROR_MSG = ex.Message;
                }
                syncResults.Add(result);

            }
            UpdateOrder(InvTransferStatus.Confirmed, true);
            unitofWork.Commit();
            return syncResults;
        }

        /// <summary>
        /// 通过货主货品获取描述
        /// </summary>
        /// <param name="skuId">货品ID.</param>
        /// <returns>描述信息</returns>
        public object GetInfoBySkuId(string skuId)
        {
            // Takes the first SKU with this ID across owners; its owner then scopes the inventory
            // sum.
            var sku = repo.Get<SCM.WMS7.Model.Models.sku>(p => p.SKU_ID == skuId, false);
            var ownerId = sku?.OWNER_ID;
            // Sums available quantity over the owner's inventory of this SKU whose LOT_ATTR05
            // equals the batch's FROM_ERP_LOC, so order must be loaded. When no SKU is found, the
            // owner is null and the name, pack and owner in the result are null.
            var availableQty = repo.GetQueryableByQuery<vinventory>(p => p.OWNER_ID == ownerId && p.SKU_ID == skuId && p.LOT_ATTR05 == order.FROM_ERP_LOC, false)
                .Sum(s => s.AVAILABLE_QTY);
            return new
            {
                SkuName = sku?.SKU_NAME,
                AvailableQty = availableQty,
                PackId = sku?.PACK_ID,
                OwnerId = sku?.OWNER_ID
            };

        }


        /// <summary>
        /// 通过ID获取明细
        /// </summary>
        /// <param name="queryModel">查询模型.</param>
        /// <returns>明细</returns>
        public List<inv_transfer> GetInvTransfers(QueryModel queryModel)
        {
            return (repo.GetQueryableByQuery<inv_transfer>(p => true)
                    .Where(queryModel)).ToList();
        }

        #endregion CASE

        #region V13 Zone

        /// <summary>
        /// 通过调拨批次获取区域明细数量
        /// </summary>
        /// <param name="datas">出货调拨批次信息结果集.</param>
        /// <param name="zoneId">区域ID.</param>
        /// <returns>数据结果集</returns>
        public List<InvTransferBatchQueryDTO> FilterInvTransferBatchByZoneId(List<InvTransferBatchQueryDTO> datas, string zoneId)
        {
            // One query covers all batches: it finds picks whose EXTERNAL_TRANSFER_ID is among the
            // given batch IDs and whose ZONE_ID matches.
            var filterIds = datas.Select(p => p.TRANSFER_BATCH_ID).Distinct().ToList();
            var queryModel = new QueryModel();
            queryModel.Items = new List<ConditionItem>();
            queryModel.Items.Add(new ConditionItem { Field = "EXTERNAL_TRANSFER_ID", Method = QueryMethod.In, Value = filterIds.ToArray() });
            queryModel.Items.Add(new ConditionItem { Field = "ZONE_ID", Method = QueryMethod.Equal, Value = zoneId });

            var pickDetails = GetVInvTransferPickDetails(queryModel);
            if (pickDetails == null || !pickDetails.Any())
            {
                return new List<InvTransferBatchQueryDTO>();
            }
            var pickGrps = pickDetails.Select(p => p.EXTERNAL_TRANSFER_ID).Distinct().ToList();
            // Batches with no pick in the zone are dropped from the result.
            datas = datas.Where(p => pickGrps.Contains(p.TRANSFER_BATCH_ID)).ToList();
            foreach (var item in datas)
            {
                var picks = pickDetails.Where(p => p.EXTERNAL_TRANSFER_ID == item.TRANSFER_BATCH_ID);
                if (picks != null && picks.Any())
                {
                    // ZONE_TRANSFER_BATCH_QTY sums all of the batch's picks in the zone;
                    // ZONE_TRANSFER_BATCH_CONFIRM_QTY sums those in Confirmed status.
                    item.ZONE_TRANSFER_BATCH_QTY = picks.Sum(s => s.TRANSFER_QTY);
                    item.ZONE_TRANSFER_BATCH_ALLOCATED_QTY = picks.Where(p => p.TRANSFER_STATUS_SC == InvTransferStatus.New).Sum(s => s.TRANSFER_QTY);
                    item.ZONE_TRANSFER_BATCH_CONFIRM_QTY = picks.Where(p => p.TRANSFER_STATUS_SC == InvTransferStatus.Confirmed).Sum(s => s.TRANSFER_QTY);
                }
            }

            return datas;
        }

        /// <summary>
        /// 查询调拨单明细
        /// </summary>
        /// <param name="orderId">调拨ID.</param>
        /// <param name="loc">货位.</param>
        /// <param name="groupFileds">组字段.</param>
        /// <param name="queryModel">查询模型.</param>
        /// <returns>数据结果集</returns>
        public List<InvTransferBatchPickDetailGroupDTO> SearchInvTransferPickDetails(string orderId, string loc, List<string> groupFileds, string nextVal, QueryModel queryModel)
        {
            // All picks of the batch, before any caller condition is applied.
            var queryable = repo.GetQueryableByQuery<vinv_transfer_pick_detail_list>(p => p.EXTERNAL_TRANSFER_ID == orderId);
            // With no query model, picks are filtered to New status.
            if (queryModel == null)
            {
                queryModel = new QueryModel();
                queryModel.Items.Add(new ConditionItem { Field = "TRANSFER_STATUS_SC", Method = QueryMethod.Equal, Value = InvTransferStatus.New });
            }
            // The status condition is moved out of queryModel, so orderPicks holds picks of every
            // status. The status filter is then applied in memory to give pickResults, and
            // orderPicks stays available for the group totals.
            var confirmModel = new QueryModel();
            if (queryModel.Items != null)
            {
                if (queryModel.Items.Any(p => p.Field == nameof(vinv_transfer_pick_detail_list.TRANSFER_STATUS_SC)))
                {
                    var statusCondition = queryModel.Items.First(p => p.Field == nameof(vinv_transfer_pick_detail_list.TRANSFER_STATUS_SC));
                    confirmModel.Items.Add(statusCondition);
                    queryModel.Items.Remove(statusCondition);
                }
            }
            var orderPicks = queryable.Where(queryModel).ToList();
            if (orderPicks == null || !orderPicks.Any())
            {
                return new List<InvTransferBatchPickDetailGroupDTO>();
            }

            var pickResults = orderPicks;
            if (confirmModel != null && confirmModel.Items.Any())
            {
                // Filtered rows are sorted by logical location, external lot, then location.
                // Without a status condition, pickResults is orderPicks in query order.
                pickResults = orderPicks.AsQueryable().Where(confirmModel).OrderBy(p => p.PK_LOGICAL_LOC).ThenBy(o => o.EXTERNAL_LOT).ThenBy(t => t.LOC).ToList();
            }
            if (pickResults == null || !pickResults.Any())
            {
                return new List<InvTransferBatchPickDetailGroupDTO>();
            }
            
            var lineIds = pickResults.Select(p => p.LINE_ID).Distinct().ToList();
            // Detail lines of the filtered picks, used for DETAIL_TRANSFER_QTY in the grouped
            // path.
            var details = repo.GetByQuery<v_inv_transfer_detail_list>(p => p.EXTERNAL_TRANSFER_ID == orderId && lineIds.Contains(p.LINE_ID), true);
            
            // Default output is one DTO per filtered pick, filled from it by Extend.
            var results = pickResults.Select(p =>
            {
                var t = new InvTransferBatchPickDetailGroupDTO();
                t.Extend(p, "", false);
                return t;
            }).ToList();

            if (groupFileds != null && groupFileds.Any())
            {
                // With group fields, keys are built from the named fields. allPicksGrpous sums
                // TRANSFER_QTY over picks of every status per key, while the groups below use only
                // the filtered picks. Example: a key with New picks of 3 and 2 and a Confirmed
                // pick of 5, filtered to New, gets TRANSFER_QTY 5 and GROUP_ALLOCATED_QTY 10.
                var allPicksGrpous = orderPicks.GroupBy(p => CommonMethod.GenerateUniqueKey(p, groupFileds.ToArray())).ToDictionary(k => k.Key, v => v.Sum(s => s.TRANSFER_QTY));
                var filterResults = pickResults.Select(n => new
                {
                    Key = CommonMethod.GenerateUniqueKey(n, groupFileds.ToArray()),
                    Obj = n
                }).GroupBy(p => p.Key);
                results = filterResults.Select(n =>
                {
                    // The first pick of a group supplies the shared fields. PICK_IDS keeps every
                    // GUID of the group, the kind of list InvTransferBathConfirm takes.
                    var t = n.First().Obj;
                    var returnRtn = new InvTransferBatchPickDetailGroupDTO();
                    returnRtn.Extend(t, "", false);
                    returnRtn.PICK_IDS = n.Select(p => p.Obj.GUID).Distinct().ToList();
                    var pickLineIds = n.Select(p => p.Obj.LINE_ID).Distinct().ToList();
                    returnRtn.TRANSFER_QTY = n.Sum(m => m.Obj.TRANSFER_QTY);
                    // Sums the detail lines that the group's picks belong to, so it can exceed the
                    // group's pick quantity when a line also has picks outside the group.
                    returnRtn.DETAIL_TRANSFER_QTY = details.Where(p => pickLineIds.Contains(p.LINE_ID)).Sum(m => m.TRANSFER_QTY);
                    returnRtn.GROUP_ALLOCATED_QTY = allPicksGrpous.ContainsKey(n.Key) ? allPicksGrpous[n.Key] : 0;
                    returnRtn.GROUP_WAIT_ALLOCATED_QTY = returnRtn.TRANSFER_QTY;
                    returnRtn.ExternalLots = n.Select(p => p.Obj.EXTERNAL_LOT).Distinct().ToList();
                    return returnRtn;
                }).OrderBy(t => t.PK_LOGICAL_LOC).ThenBy(p => p.LOC).ToList();
            }
            // With a direction, only rows at the next location from loc are kept; an empty nextVal
            // keeps them all.
            if (!string.IsNullOrWhiteSpace(nextVal))
            {
                results = ProcessNextLoc(results, nextVal, loc);
            }

            //获取推荐货位            
            if (results != null && results.Any())
            {
                //获取库存               
                var whereQuery = new QueryModel();
                // Each owner gets a pair of conditions, OWNER_ID equal to the owner and SKU_ID in
                // that owner's SKUs, tagged with the same OrGroup so the pair is matched together.
                foreach (var ownerGrp in results.GroupBy(g => g.OWNER_ID).ToDictionary(k => k.Key, v => v.Select(s => s.SKU_ID).Distinct().ToList()))
                {
                    whereQuery.Items.Add(new ConditionItem { Field = "OWNER_ID", Method = QueryMethod.Equal, Value = ownerGrp.Key, OrGroup = "x," + ownerGrp.Key });
                    whereQuery.Items.Add(new ConditionItem { Field = "SKU_ID", Method = QueryMethod.In, Value = ownerGrp.Value.ToArray(), OrGroup = "x," + ownerGrp.Key });
                }

                // Only inventory with available quantity above zero is considered; location data
                // for every found location is cached before filtering.
                var allInvs = repo.GetQueryableByQuery<vinventory>(p => p.AVAILABLE_QTY > 0).Where(whereQuery).ToList();
                var locs = allInvs.Select(s => s.LOC).Distinct().ToList();
                cacheLocationData.Init(locs);

                // Only storage-usage locations can be suggested; locations not found in the cache
                // are dropped.
                allInvs = allInvs.Where(p => IsStorgeLoc(p.LOC)).ToList();

                var packIds = results.Select(s => s.PACK_ID).Distinct().ToList();
                // Packs of all result rows are registered once; the allocate service is then given
                // each row's pack before sorting.
                packService.Register(packIds);

                var invTransferBatchAllocateService = unity.Resolve<IXNOREXInvTransferBatchAllocateService>();
                invTransferBatchAllocateService.SetCacheLocationInfo(cacheLocationData);
                foreach (var result in results)
                {
                    var invs = allInvs.Where(p => p.OWNER_ID == result.OWNER_ID && p.SKU_ID == result.SKU_ID).OrderBy(p => p.EXTERNAL_LOT).ToList();
                    invTransferBatchAllocateService.SetCachePackInfo(packService, result.PACK_ID);
                    // The allocate service's sort order picks the suggestion; STORAGE_LOC is null
                    // when the SKU has no stock in a storage location.
                    var invsOrder = invTransferBatchAllocateService.SortInvs(invs);
                    result.STORAGE_LOC = invsOrder.FirstOrDefault()?.LOC;
                }
            }

            return results;
        }       

        /// <summary>
        /// 下一个货位: keeps the rows at the location next to loc in the direction nextVal names
        /// (a LocDirection), as the other batch-pick searches of the tree do (ILocationService.CalcNextLoc).
        /// </summary>
        private List<InvTransferBatchPickDetailGroupDTO> ProcessNextLoc(List<InvTransferBatchPickDetailGroupDTO> detailList, string nextVal, string loc)
        {
            if (detailList == null || !detailList.Any())
            {
                return detailList;
            }
            var locList = detailList.Select(n => n.LOC).Distinct().ToList();
            var locationService = unity.Resolve<ILocationService>();
            // Enum.Parse throws when nextVal is not a LocDirection name.
            var direction = (LocDirection)Enum.Parse(typeof(LocDirection), nextVal);
            var nextLoc = locationService.CalcNextLoc(locList, loc, direction);
            return detailList.Where(n => n.LOC == nextLoc).ToList();
        }

        /// <summary>
        /// 是否为存储区
        /// </summary>
        /// <param name="loc">货位</param>
        /// <returns>是否</returns>
        private bool IsStorgeLoc(string loc)
        {
            // A location not found in the cache counts as not storage.
            var dbLoc = cacheLocationData.GetLocation(loc);
            if (dbLoc == null)
            {
                return false;
            }

            return dbLoc.LOC_USAGE_SC == "StorageLoc";
        }

        /// <summary>
        /// 获取拣货集合
        /// </summary>
        /// <param name="queryModel">查询模型下</param>
        /// <returns>拣货集合</returns>
        public List<vinv_transfer_pick_detail_list> GetVInvTransferPickDetails(QueryModel queryModel)
        {
            return (repo.GetQueryableByQuery<vinv_transfer_pick_detail_list>(p => true))
                    .Where(queryModel).ToList();
        }
        #endregion V13 Zone

        /// <summary>
        /// 检查拣货数量
        /// </summary>
        /// <param name="pickQty">拣货数量.</param>
        /// <param name="waitPickQty">待拣货数量.</param>
        /// <exception cref="BusinessException"></exception>
        private void CheckPickQty(decimal pickQty, decimal waitPickQty)
        {
            // Equal quantities pass; only a pick above the waiting total fails.
            if (pickQty > waitPickQty)
            {
                throw new BusinessException(string.Format("拣货数量{0}不能大于待拣货数量{1},请检查！", pickQty, waitPickQty).R());
            }
        }

        /// <summary>
        /// 检查货品是否一致
        /// </summary>
        /// <param name="oldSkuId">原拣货明细货品.</param>
        /// <param name="pickSkuId">拣货货品.</param>
        /// <exception cref="BusinessException"></exception>
        private void CheckSkuSame(string oldSkuId, string pickSkuId)
        {
            if (oldSkuId != pickSkuId)
            {
                throw new BusinessException(("原拣货明细货品" + oldSkuId + "不等于拣货货品" + pickSkuId + ",请检查！").R());
            }
        }

        /// <summary>
        /// 按拣货数量分摊拣货明细
        /// </summary>
        /// <param name="picks">拣货明细.</param>
        /// <param name="pickedQty">拣货数量.</param>
        /// <returns>拣货明细及分摊数量</returns>
        private Dictionary<inv_transfer_pick_detail, decimal> GenerateInvTransferPicks(List<inv_transfer_pick_detail> picks, decimal pickedQty)
        {
            var assignPicks = new Dictionary<inv_transfer_pick_detail, decimal>();
            foreach (var pick in picks)
            {
                // Fills picks greedily in list order, each up to its own quantity, with null
                // counting as 0. Example: picks of 4, 6 and 5 with pickedQty 8 give 4 and 4, then
                // stop; the third pick gets no entry.
                var thisQty = Math.Min(pick.TRANSFER_QTY.GetValueOrDefault(), pickedQty);
                assignPicks.Add(pick, thisQty);
                pickedQty -= thisQty;
                // The break comes after adding the entry, so a starting pickedQty of 0 still
                // yields one entry holding 0.
                if (pickedQty <= 0)
                {
                    break;
                }
            }
            return assignPicks;
        }

        /// <summary>
        /// 手动二次确认-库存调拨
        /// </summary>
        /// <param name="invTransferBatchId">库存调拨批次.</param>
        /// <param name="ownerId">货主.</param>
        /// <param name="skuId">货品.</param>
        /// <param name="pickQty">拣货数量.</param>
        /// <param name="pickLoc">拣货货位.</param>
        /// <param name="pickLpnId">拣货Lpn.</param>
        /// <param name="pickExternalLot">拣货外部批次.</param>
        /// <param name="pickIds">拣货集合.</param>
        /// <param name="options">选项配置.</param>
        /// <exception cref="BusinessException"></exception>
        public void InvTransferBathConfirm(string invTransferBatchId, string ownerId,
            string skuId, decimal pickQty, string pickLoc, string pickLpnId, string pickExternalLot, List<string> pickIds, InvTransferOptions options)
        {
            // Loads the batch; the pick IDs address rows across one or more of its transfers.
            Init(invTransferBatchId);
            var rangeGFQueryModel = GenerateQueryModel(new ConditionItem { Field = "GUID", Method = QueryMethod.In, Value = pickIds.ToArray() });
            var pickDetails = GetInvTransferPickDetails(rangeGFQueryModel);
            pickDetails.CheckListExists(Tips.PickDetailNotExists, "");
            // The picked quantity may not exceed the sum of the addressed picks.
            CheckPickQty(pickQty, pickDetails.Sum(s => s.TRANSFER_QTY.GetValueOrDefault()));
            // The confirms and reallocations below run inside ProhibitCommit until the ResetCommit
            // and Commit at the end.
            unitofWork.ProhibitCommit();

            var pickDetailInfos = GetVInvTransferPickDetails(rangeGFQueryModel);
            pickDetailInfos.CheckListExists(Tips.PickDetailNotExists, "");
            // Location, LPN, external lot and SKU are compared against the first addressed pick
            // only.
            var pickInfo = pickDetailInfos.First();

            CheckSkuSame(pickInfo.SKU_ID, skuId);
            var guids = pickDetailInfos.Select(p => p.GUID).ToList();
            List<inv_transfer_detail> details = new List<inv_transfer_detail>();
            var picks = new List<inv_transfer_pick_detail>();
            // Loads the transfers' stored details, plus the picks limited to the addressed GUIDs,
            // into relatedData for the loops below.
            relatedData.Fill(pickDetailInfos.Select(p => p.TRANSFER_ID).Distinct().ToList(), new List<inv_transfer>(), new List<inv_transfer_status>(), details, picks, null, null, p => guids.Contains(p.GUID));
            var pickGrps = pickDetailInfos.GroupBy(p => p.TRANSFER_ID).ToDictionary(k => k.Key, v => v.ToList());
            // Scanning the same location, LPN and external lot as planned confirms the existing
            // picks; any other scan goes through reallocation at the scanned place.
            if (pickInfo.LOC == pickLoc && pickInfo.LPN_ID == pickLpnId && pickInfo.EXTERNAL_LOT == pickExternalLot)
            {
                foreach (var pickGrp in pickGrps)
                {
                    invTransferServiceNew.Init(pickGrp.Key);
                    relatedData.Register(pickGrp.Key, null, null);
                    // Splits the remaining pickQty over this transfer's picks. Example: pickQty 8
                    // with T1 picks totalling 5 and T2 picks totalling 6: T1 confirms 5, leaving
                    // 3, then T2 confirms 3 and the loop stops at 0.
                    var assignPicks = GenerateInvTransferPicks(relatedData.GetPicks(), pickQty);
                    invTransferServiceNew.SetAssignPickDetails(assignPicks);
                    var thisLineIds = pickGrp.Value.Select(p => p.LINE_ID).Distinct().ToList();
                    var thisDetails = details.Where(p => p.TRANSFER_ID == pickGrp.Key && thisLineIds.Contains(p.LINE_ID)).ToList();
                    var pickedQty = assignPicks.Sum(s => s.Value);
                    pickQty = CommonMethod.GetDecReduce(pickQty, pickedQty);
                    invTransferServiceNew.SetDetails(thisDetails);
                    invTransferServiceNew.SetAssignPickDetails(assignPicks);
                    invTransferServiceNew.Confirm();

                    // The confirmed quantity moves from allocated to confirmed on the header
                    // before the Confirmed step is refreshed.
                    order.TOTAL_TRANSFER_BATCH_ALLOCATED_QTY = order.TOTAL_TRANSFER_BATCH_ALLOCATED_QTY - pickedQty;
                    order.TOTAL_TRANSFER_BATCH_CONFIRM_QTY = order.TOTAL_TRANSFER_BATCH_CONFIRM_QTY + pickedQty;
                    UpdateOrderStatus(InvTransferStatus.Confirmed, true);
                    if (pickQty <= 0)
                    {
                        break;
                    }
                }
            }
            else
            {

                //重新分配确认
                var newInvQueryModel = new QueryModel();
                // LPN and external lot narrow the inventory only when given; location, owner and
                // SKU always apply.
                if (!string.IsNullOrEmpty(pickLpnId))
                {
                    newInvQueryModel.Items.Add(new ConditionItem { Field = "LPN_ID", Method = QueryMethod.Equal, Value = pickLpnId });
                }
                if (!string.IsNullOrEmpty(pickExternalLot))
                {
                    newInvQueryModel.Items.Add(new ConditionItem { Field = "EXTERNAL_LOT", Method = QueryMethod.Equal, Value = pickExternalLot });
                }
                var query = repo.GetQueryableByQuery<vinventory>(p => p.OWNER_ID == ownerId && p.SKU_ID == skuId && p.LOC == pickLoc
                , true);
                if (newInvQueryModel != null && newInvQueryModel.Items.Any())
                {
                    query = query.Where(newInvQueryModel);
                }
                var assignInvs = query.ToList();
                // Finding no inventory at the scanned place stops the confirmation with an error.
                assignInvs.CheckListExists(Tips.InventoryNotExists, "");
                ReAllocateAndConfirm(pickGrps, pickQty, assignInvs);
            }
            unitofWork.ResetCommit();
            unitofWork.Commit();
        }

        private void ReAllocateAndConfirm(Dictionary<string, List<vinv_transfer_pick_detail_list>> pickGrps, decimal pickQty, List<vinventory> assignInvs)
        {
            foreach (var pickGrp in pickGrps)
            {
                // For each transfer, the planned picks are cancelled, the same quantity is
                // reallocated from the scanned inventory line by line, and the new picks are
                // confirmed.
                invTransferServiceNew.Init(pickGrp.Key);
                relatedData.Register(pickGrp.Key, null, null);
                var assignPicks = GenerateInvTransferPicks(relatedData.GetPicks(), pickQty);
                invTransferServiceNew.SetAssignPickDetails(assignPicks);
                // Cancels the picks being replaced. The header allocated total drops by the same
                // amount, and the Allocated step moves back.
                invTransferServiceNew.CancelAllocate();
                var pickedQty = assignPicks.Sum(s => s.Value);
                order.TOTAL_TRANSFER_BATCH_ALLOCATED_QTY = order.TOTAL_TRANSFER_BATCH_ALLOCATED_QTY - pickedQty;
                UpdateOrderStatus(InvTransferStatus.Allocated, false);
                var thisLineIds = pickGrp.Value.Select(p => p.LINE_ID).Distinct().ToList();
                var thisDetails = relatedData.GetDetails().Where(p => p.TRANSFER_ID == pickGrp.Key && thisLineIds.Contains(p.LINE_ID)).ToList();
                var allocatedQty = 0M;
                var allocatedPicks = new List<inv_transfer_pick_detail>();
                foreach (var detail in thisDetails)
                {
                    // A line's need is the smaller of what is left to pick and the line's open
                    // quantity, which is TRANSFER_QTY reduced by allocated and confirmed through
                    // GetDecReduce.
                    var thisTransferQty = Math.Min(pickedQty, CommonMethod.GetDecReduce(detail.TRANSFER_QTY, detail.TRANSFER_ALLOCATED_QTY, detail.TRANSFER_CONFIRM_QTY));
                    var allocates = new List<ShippingPickDetailQueryDTO>();
                    // Draws from the scanned inventory in list order and reduces each row's
                    // AVAILABLE_QTY in memory, so later lines and transfers do not reuse it.
                    // Example: a need of 6 with rows of 4 and 5 allocates 4 and 2, leaving 0 and
                    // 3.
                    foreach (var invInfo in assignInvs)
                    {
                        if (invInfo.AVAILABLE_QTY <= 0)
                        {
                            continue;
                        }
                        var invAvaileQty = invInfo.AVAILABLE_QTY.GetValueOrDefault();
                        var allocateTransferQty = Math.Min(invAvaileQty, thisTransferQty);
                        allocates.Add(new ShippingPickDetailQueryDTO
                        {
                            LOT = invInfo.LOT,
                            KEY_LOT = invInfo.KEY_LOT,
                            LOC = invInfo.LOC,
                            LPN_ID = invInfo.LPN_ID,
                            CASE_ID = invInfo.CASE_ID,
                            ALLOCATED_QTY = allocateTransferQty
                        });
                        thisTransferQty = CommonMethod.GetDecReduce(thisTransferQty, allocateTransferQty);
                        invInfo.AVAILABLE_QTY = CommonMethod.GetDecReduce(invInfo.AVAILABLE_QTY, allocateTransferQty);
                        if (thisTransferQty <= 0)
                        {
                            break;
                        }
                    }
                    if (allocates == null)
                    {
                        break;
                    }
                    // A line that gets no stock ends this transfer's line loop, and the lines
                    // after it are not tried.
                    if (!allocates.Any())
                    {
                        break;
                    }
                    var allocationSum = allocates.Sum(s => s.ALLOCATED_QTY);
                    // Creates picks for the line from the chosen inventory; they are kept for the
                    // confirm below.
                    var picks = invTransferServiceNew.ManualAllocate(allocates, detail.LINE_ID);
                    allocatedQty += allocationSum ?? 0;
                    pickedQty = CommonMethod.GetDecReduce(pickedQty, allocationSum);
                    pickQty = CommonMethod.GetDecReduce(pickQty, allocationSum);
                    allocatedPicks.AddRange(picks);
                    if (pickedQty <= 0)
                    {
                        break;
                    }
                    if (pickQty <= 0)
                    {
                        break;
                    }
                }
                invTransferServiceNew.SetDetails(thisDetails);
                // Confirms the new picks at their full quantities.
                invTransferServiceNew.SetAssignPickDetails(allocatedPicks.ToDictionary(k => k, v => v.TRANSFER_QTY.GetValueOrDefault()));
                invTransferServiceNew.Confirm();
                // The header first gains the new allocation and the Allocated step moves forward.
                // Then the same quantity moves to confirmed and the Confirmed step moves forward,
                // so both steps are stamped in order.
                order.TOTAL_TRANSFER_BATCH_ALLOCATED_QTY = order.TOTAL_TRANSFER_BATCH_ALLOCATED_QTY + allocatedQty;
                UpdateOrderStatus(InvTransferStatus.Allocated, true);
                order.TOTAL_TRANSFER_BATCH_ALLOCATED_QTY = order.TOTAL_TRANSFER_BATCH_ALLOCATED_QTY - allocatedQty;
                order.TOTAL_TRANSFER_BATCH_CONFIRM_QTY = order.TOTAL_TRANSFER_BATCH_CONFIRM_QTY + allocatedQty;
                UpdateOrderStatus(InvTransferStatus.Confirmed, true);

                // Stops once the whole picked quantity is placed; otherwise the next transfer
                // takes the rest.
                if (pickQty <= 0)
                {
                    return;
                }
            }
        }

        private QueryModel GenerateQueryModel(params ConditionItem[] conditionItems)
        {
            var queryModel = new QueryModel();
            // Relies on a new QueryModel already having an Items list, as the other query builders
            // in this class do.
            queryModel.Items.AddRange(conditionItems);
            return queryModel;

        }
        #region Copy
        /// <summary>
        /// 复制调拨批次
        /// </summary>
        /// <param name="invBatchTransferId"></param>
        /// <returns>ID</returns>
        public string Copy(string invBatchTransferId)
        {
            // Copies the loaded batch; invBatchTransferId supplies the source lines, which are
            // read after Create has replaced order.
            CheckExist();
            var newOrderDTO = new InvTransferBatchEditDTO();
            WmsAutoMapper.Mapper.Map(order, newOrderDTO);
            // IDs and the external and OMS references are cleared, and the totals are zeroed.
            // GenerateOrder assigns a new ID and New status, and the empty OMS ID skips the
            // duplicate check.
            newOrderDTO.TRANSFER_BATCH_ID = string.Empty;
            newOrderDTO.TRANSFER_BATCH_STATUS_SC = CommonStatus.New;
            newOrderDTO.EXTERNAL_TRANSFER_ID = string.Empty;
            newOrderDTO.EXTERNAL_TRANSFER_ID2 = string.Empty;
            newOrderDTO.OMS_TRANSFER_ID = string.Empty;
            newOrderDTO.TOTAL_TRANSFER_BATCH_QTY = 0;
            newOrderDTO.TOTAL_TRANSFER_BATCH_ALLOCATED_QTY = 0;
            newOrderDTO.TOTAL_TRANSFER_BATCH_CONFIRM_QTY = 0;

            // Create's own Commit runs inside this prohibited section, so the new header, its
            // steps, transfers and lines are persisted by the final Commit.
            unitofWork.ProhibitCommit();
            // After Create, order is the new batch, so the total update below applies to the copy.
            var id = Create(newOrderDTO);
            var details = GetInvTransferBatchDetails(invBatchTransferId);
            // A source batch without lines throws here, after Create has already run.
            CheckDetailsExists(details);

            var detailDtos = new List<InvTransferDetailEditDTO>();
            WmsAutoMapper.Mapper.Map(details, detailDtos);
            // Copied lines start over, with New status and no allocated or confirmed quantity.
            foreach (var detail in detailDtos)
            {
                detail.TRANSFER_STATUS_SC = InvTransferStatus.New;
                detail.TRANSFER_ALLOCATED_QTY = 0;
                detail.TRANSFER_CONFIRM_QTY = 0;
            }
            //同货主分组
            var ownerGrps = detailDtos.GroupBy(p => p.OWNER_ID).ToDictionary(k => k.Key, v => v.ToList());

            invTransferServiceNew.SetOptions(new InvTransferServiceOptions { IsNotCheckInv = true });
            foreach (var ownerGrp in ownerGrps)
            {
                // Unlike SaveInvTransferInfoDetail, every owner always gets a new transfer here,
                // because the copy has no transfers yet.
                var transfer = GenerateInvTransfer(ownerGrp.Key);
                invTransferServiceNew.Create(transfer);
                invTransferServiceNew.CreateDetails(ownerGrp.Value);
            }
            
            //更新拣货单头总库存调拨批次数量
            order.TOTAL_TRANSFER_BATCH_QTY = order.TOTAL_TRANSFER_BATCH_QTY + detailDtos.Sum(p => p.TRANSFER_QTY);
            // The copy's total started at 0, so it ends as the sum of the copied line quantities.
            AutoFillModelData(order);
            repo.Update(order);
            unitofWork.ResetCommit();
            unitofWork.Commit();
            return id;

        }
        #endregion Copy
    }
}
