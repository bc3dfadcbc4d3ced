/*
 * Creates, edits, deletes and searches an adjustment order header, its detail lines, its
 * step-status rows and its replenishment-setting adjustment rows. Create validates the input,
 * defaults the status, requires every active location in the chosen zones to share one
 * LOC_CATEGORY_SC, stores the header under a generated number and then writes one status row per
 * configured process step. Delete, Edit and all detail operations first call Init with the order
 * id, because relatedData then answers GetOrder, GetDetails and OrderId for that order, and every
 * existence and status check reads from it. Delete and Edit also require status Open or Analysis,
 * while detail changes only require that the order and line exist. New detail lines are numbered
 * one above the highest line among saved details and temporary pending inserts for the same order.
 */
using Autofac;
using Autofac.Features.AttributeFilters;
using AutoMapper;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Web;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Repository.AnalysisOptimize.SkuPieceLocOptimizeAdj;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.AnalysisOptimize.SkuPieceLocOptimizeAdj
{
    public class SkuPieceLocOptimizeAdjService : ISkuPieceLocOptimizeAdjService
    {
        /// <summary>
        /// Generic repository; only CheckAreaLocCategoryUique uses it, to query area_detail and
        /// location rows.
        /// </summary>
        private CrudRepositoryBase repo;
        private IWmsWorkContext wmsWorkContext;
        /// <summary>
        /// Built in the constructor for this process; it supplies the step codes and step names
        /// used for the status rows.
        /// </summary>
        private ProcessStepManager stepManager;
        private NextNumGenService nextNumberGenService;
        private ISkuPieceLocOptimizeAdjRepository repository;
        /// <summary>
        /// Holds whichever order Init last registered; the checks, EditDetail and line numbering
        /// all read the order and details through it.
        /// </summary>
        private ISkuPieceLocOptimizeAdjRelatedData relatedData;
        private ISkuPieceLocOptimizeAdjStsRepository stsRepository;
        private ISkuPieceLocOptimizeAdjDetailRepository detailRepository;
        private IReplenishmentSettingAdjRepository replenishmentSettingAdjRepository;
        /// <summary>
        /// Pending detail rows; GetMaxLineId merges them with saved details so line numbers stay
        /// unique.
        /// </summary>
        private ITemporaryInsertData<sku_piece_loc_optimize_adj_det> temporaryInsertDetailData;

        /// <summary>
        /// 创建前验证
        /// </summary>
        /// <param name="entity"></param>
        /// <exception cref="BusinessException"></exception>
        private void CheckRequired(SkuPieceLocOptimizeAdjEntityDTO entity)
        {
            // Edit checks only the key here; every other field goes to the mapper unchecked.
            if (string.IsNullOrEmpty(entity.SKU_PIECE_LOC_OPTIMIZE_ADJ_ID))
            {
                throw new BusinessException(string.Format(C.R("[{0}],不能为空"), C.R("SKU_PIECE_LOC_OPTIMIZE_ADJ_ID")));
            }
        }

        /// <summary>
        /// 创建前验证
        /// </summary>
        /// <param name="entity"></param>
        /// <exception cref="BusinessException"></exception>
        private void CheckRequired(SkuPieceLocOptimizeAdjEditDTO entity)
        {
            if (string.IsNullOrEmpty(entity.ABC_RULE_ID))
            {
                throw new BusinessException(string.Format(C.R("[{0}],不能为空"), C.R("ABC_RULE_ID")));
            }

            // Both dates must be present before they are compared, because the comparison below
            // reads .Value.
            if (!entity.ABC_ANALYSIS_START_DATE.HasValue)
            {
                throw new BusinessException(string.Format(C.R("[{0}],不能为空"), C.R("ABC_ANALYSIS_START_DATE")));
            }

            if (!entity.ABC_ANALYSIS_END_DATE.HasValue)
            {
                throw new BusinessException(string.Format(C.R("[{0}],不能为空"), C.R("ABC_ANALYSIS_END_DATE")));
            }

            // Strict comparison, so an end date equal to the start date is accepted and only an
            // end before the start is rejected.
            if (entity.ABC_ANALYSIS_END_DATE.Value < entity.ABC_ANALYSIS_START_DATE.Value)
            {
                throw new BusinessException(string.Format(C.R("[{0}]必须大于[{1}]"), C.R("ABC_ANALYSIS_END_DATE"), C.R("ABC_ANALYSIS_START_DATE")));
            }

            // These values are later split on commas in CheckAreaLocCategoryUique, so rejecting
            // null or blank here keeps Split from being called on null.
            if (string.IsNullOrWhiteSpace(entity.AREA_ID))
            {
                throw new BusinessException(string.Format(C.R("[{0}],不能为空"), "AREA_ID"));
            }

            if (string.IsNullOrWhiteSpace(entity.ZONE_ID))
            {
                throw new BusinessException(string.Format(C.R("[{0}],不能为空"), "ZONE_ID"));
            }
        }

        /// <summary>
        /// 创建前验证
        /// </summary>
        /// <param name="entity"></param>
        /// <exception cref="BusinessException"></exception>
        private void CheckRequired(SkuPieceLocOptimizeAdjDetEditDTO entity)
        {
            if (string.IsNullOrEmpty(entity.SKU_PIECE_LOC_OPTIMIZE_ADJ_ID))
            {
                throw new BusinessException(string.Format(C.R("[{0}],不能为空"), C.R("SKU_PIECE_LOC_OPTIMIZE_ADJ_ID")));
            }
            // A detail needs owner, SKU and ABC level as well as the order key; the GUID is not
            // checked here, but EditDetail validates it afterwards with CheckDetailExists.
            if (string.IsNullOrEmpty(entity.OWNER_ID))
            {
                throw new BusinessException(string.Format(C.R("[{0}],不能为空"), C.R("OWNER_ID")));
            }
            if (string.IsNullOrEmpty(entity.SKU_ID))
            {
                throw new BusinessException(string.Format(C.R("[{0}],不能为空"), C.R("SKU_ID")));
            }
            if (string.IsNullOrEmpty(entity.ABC_ANALYSIS_LEVEL))
            {
                throw new BusinessException(string.Format(C.R("[{0}],不能为空"), C.R("ABC_ANALYSIS_LEVEL")));
            }
        }

        /// <summary>
        /// 创建前验证
        /// </summary>
        /// <param name="entity"></param>
        /// <exception cref="BusinessException"></exception>
        private void CheckRequired(ReplenishmentSettingAdjEditDTO entity)
        {
            // Only field presence is checked; CreateReplmentSettingAdj does not call Init or
            // CheckExists for this order id.
            if (string.IsNullOrEmpty(entity.SKU_PIECE_LOC_OPTIMIZE_ADJ_ID))
            {
                throw new BusinessException(string.Format(C.R("[{0}],不能为空"), C.R("SKU_PIECE_LOC_OPTIMIZE_ADJ_ID")));
            }
            if (string.IsNullOrEmpty(entity.OWNER_ID))
            {
                throw new BusinessException(string.Format(C.R("[{0}],不能为空"), C.R("OWNER_ID")));
            }
            if (string.IsNullOrEmpty(entity.SKU_ID))
            {
                throw new BusinessException(string.Format(C.R("[{0}],不能为空"), C.R("SKU_ID")));
            }
        }

        /// <summary>
        /// 业务验证
        /// </summary>
        /// <exception cref="BusinessException"></exception>
        private void CheckExists()
        {
            // GetOrder returns null when the id given to Init matches no stored order; the message
            // reports relatedData.OrderId.
            if (relatedData.GetOrder() == null)
            {
                throw new BusinessException(string.Format(C.R("零拣位优化调整:[{0}],不存在或已删除"), relatedData.OrderId));
            }
        }

        /// <summary>
        /// 业务验证
        /// </summary>
        /// <exception cref="BusinessException"></exception>
        private void CheckStausIsOpen()
        {
            // Only Delete and Edit call this; detail create, edit and delete skip the status
            // check.
            if (relatedData.GetOrder().EXECUTE_STATUS.IsNotIn(SkuPieceLocOptimizeAdjStatus.Open, SkuPieceLocOptimizeAdjStatus.Analysis))
            {
                throw new BusinessException(string.Format(C.R("零拣位优化调整:[{0}],非[开放,ABC分析完成]状态不允许操作"), relatedData.OrderId));
            }
        }

        /// <summary>
        /// 业务验证
        /// </summary>
        /// <exception cref="BusinessException"></exception>
        private void CheckDetailExists(string guid)
        {
            // Looks the GUID up among the registered order's details, so a GUID belonging to
            // another order counts as missing.
            if (relatedData.GetDetails().FirstOrDefault(f => f.GUID == guid) == null)
            {
                throw new BusinessException(string.Format(C.R("零拣位优化调整:[{0}],明细:[{1}]不存在或已删除"), relatedData.OrderId, guid));
            }
        }

        /// <summary>
        /// 验证货位类型唯一性
        /// </summary>
        /// <param name="entity"></param>
        private void CheckAreaLocCategoryUique(SkuPieceLocOptimizeAdjEditDTO entity)
        {
            // Splitting "A1,A2" gives ["A1","A2"]; entries are not trimmed, so "A1, A2" gives "
            // A2", which matches no AREA_ID.
            List<string> areaIds = entity.AREA_ID.Split(",").ToList();
            List<string> zoneIds = entity.ZONE_ID.Split(",").ToList();
            var areaZones = repo.GetQueryableByQuery<area_detail>(a => areaIds.Contains(a.AREA_ID), false);
            // Narrows the area details to the listed zones as well as the listed areas.
            if (!StringHelper.IsEmpty(zoneIds))
            {
                areaZones = areaZones.Where(w => zoneIds.Contains(w.ZONE_ID));
            }

            // Distinct zone ids from the filtered area details; the location query below considers
            // only active locations in these zones.
            var areaZoneIds = areaZones.Select(s => s.ZONE_ID).Distinct().ToList();
            var locs = repo.GetQueryableByQuery<location>(l => areaZoneIds.Contains(l.ZONE_ID) && l.IS_ACTIVE == "Y", false).Select(s => s.LOC_CATEGORY_SC).Distinct().ToList();
            // If the active locations in the zones have categories X and Y, the count is 2 and
            // both appear in the message; zero or one category passes.
            if (locs.Count > 1)
            {
                throw new BusinessException(string.Format(C.R("不同货位类型:[{0}]不允许一起执行优化调整"), string.Join(",", locs)));
            }
        }

        /// <summary>
        /// All dependencies are injected; only stepManager is built here, from the work context.
        /// </summary>
        public SkuPieceLocOptimizeAdjService(ISkuPieceLocOptimizeAdjRepository repository,
            ISkuPieceLocOptimizeAdjDetailRepository detailRepository,
            IReplenishmentSettingAdjRepository replenishmentSettingAdjRepository,
            ISkuPieceLocOptimizeAdjRelatedData relatedData,
            NextNumGenService nextNumberGenService,
            IWmsWorkContext wmsWorkContext,
            ISkuPieceLocOptimizeAdjStsRepository stsRepository,
            ITemporaryInsertData<sku_piece_loc_optimize_adj_det> temporaryInsertDetailData,
            CrudRepositoryBase repo)
        {
            this.repo = repo;

            this.repository = repository;
            this.relatedData = relatedData;
            this.stsRepository = stsRepository;
            this.wmsWorkContext = wmsWorkContext;
            this.detailRepository = detailRepository;
            this.nextNumberGenService = nextNumberGenService;
            this.temporaryInsertDetailData = temporaryInsertDetailData;
            this.replenishmentSettingAdjRepository = replenishmentSettingAdjRepository;
            stepManager = new ProcessStepManager(ProcessStepManager.SkuPieceLocOptimizeAdj, wmsWorkContext);
        }

        /// <summary>
        /// 初始化一个订单到本地缓存
        /// </summary>
        /// <param name="id"></param>
        public void Init(string id)
        {
            // Must come before CheckExists and the other checks, since they read the order and
            // details registered here.
            relatedData.Register(id);
        }

        /// <summary>
        /// 创建主表
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        public string Create(SkuPieceLocOptimizeAdjEditDTO entity)
        {
            // Validation runs first and SetDefault runs before mapping, so the defaulted
            // EXECUTE_STATUS is copied into the new entity.
            CheckRequired(entity);
            SetDefault(entity);
            CheckAreaLocCategoryUique(entity);
            var order = WmsAutoMapper.Mapper.Map<SkuPieceLocOptimizeAdjEditDTO, sku_piece_loc_optimize_adj>(entity, new sku_piece_loc_optimize_adj());
            // The generated number overwrites any id copied by the mapper; the counter is
            // requested per warehouse id taken from the work context.
            order.SKU_PIECE_LOC_OPTIMIZE_ADJ_ID = nextNumberGenService.GenNextNumStr("SKU_PIECE_LOC_OPTIMIZE_ADJ", CommonMethod.GetWhGid(wmsWorkContext));
            repository.Insert(order);
            // Status rows are written after the header insert and reuse the generated id, so the
            // header and its status rows share one key.
            CreateStatus(order.SKU_PIECE_LOC_OPTIMIZE_ADJ_ID);
            return order.SKU_PIECE_LOC_OPTIMIZE_ADJ_ID;
        }

        /// <summary>
        /// 创建状态
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        private void CreateStatus(string id)
        {
            // If the process has no steps, BuildStatus returns an empty list and nothing is
            // inserted.
            var stepCodes = stepManager.GetProcessSteps(ProcessStepManager.SkuPieceLocOptimizeAdj);
            var sts = BuildStatus(id, stepCodes);
            if (StringHelper.IsEmpty(sts)) return;

            stsRepository.BatchInsert(sts);
        }

        /// <summary>
        /// 创建明细
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        public string CreateDetail(SkuPieceLocOptimizeAdjDetEditDTO entity)
        {
            // Registers the parent order first so CheckExists and GenerateMaxLineId work against
            // it.
            Init(entity.SKU_PIECE_LOC_OPTIMIZE_ADJ_ID);
            CheckExists();
            CheckRequired(entity);
            SetDefault(entity);
            var det = WmsAutoMapper.Mapper.Map<SkuPieceLocOptimizeAdjDetEditDTO, sku_piece_loc_optimize_adj_det>(entity, new sku_piece_loc_optimize_adj_det());
            // For existing line ids 1, 2 and 5 this yields 6; for an order with no lines
            // GetMaxLineId returns 0, giving 1.
            det.LINE_ID = GenerateMaxLineId();
            // The GUID is returned and later serves as the key for EditDetail and DeleteDetail.
            det.GUID = CommonMethod.GenerateGUID();
            detailRepository.Insert(det);
            return det.GUID;
        }

        /// <summary>
        /// 补货设置调整
        /// </summary>
        /// <param name="entity"></param>
        public void CreateReplmentSettingAdj(ReplenishmentSettingAdjEditDTO entity)
        {
            CheckRequired(entity);

            // The mapper fills a new entity from the DTO; the GUID is set afterwards, so any
            // mapped GUID is replaced.
            var det = WmsAutoMapper.Mapper.Map<ReplenishmentSettingAdjEditDTO, replenishment_setting_adj>(entity, new replenishment_setting_adj());
            det.GUID = CommonMethod.GenerateGUID();
            replenishmentSettingAdjRepository.Insert(det);
        }

        /// <summary>
        /// 写默认值
        /// </summary>
        /// <param name="entity"></param>
        private void SetDefault(SkuPieceLocOptimizeAdjEditDTO entity)
        {
            // Only 0 is treated as unset and becomes Open; any other value is kept as given.
            if (entity.EXECUTE_STATUS == 0)
            {
                entity.EXECUTE_STATUS = SkuPieceLocOptimizeAdjStatus.Open;
            }
        }

        /// <summary>
        /// 写默认值
        /// </summary>
        /// <param name="entity"></param>
        private void SetDefault(SkuPieceLocOptimizeAdjDetEditDTO entity)
        {
        }

        /// <summary>
        /// 删除主表
        /// </summary>
        /// <param name="id"></param>
        public void Delete(string id)
        {
            Init(id);
            CheckExists();
            CheckStausIsOpen();
            // The header is removed first, then every detail row with the same order id; status
            // and replenishment-setting rows are not touched here.
            repository.Delete(id);
            detailRepository.BatchDelete(b => b.SKU_PIECE_LOC_OPTIMIZE_ADJ_ID == id);
        }

        /// <summary>
        /// 删除详情
        /// </summary>
        /// <param name="id"></param>
        /// <param name="guid"></param>
        public void DeleteDetail(string id, string guid)
        {
            Init(id);
            CheckExists();
            // Unlike Delete there is no status check, so a line can be removed in any status.
            CheckDetailExists(guid);
            detailRepository.Delete(guid);
        }

        /// <summary>
        /// 修改主表
        /// </summary>
        /// <param name="entity"></param>
        public void Edit(SkuPieceLocOptimizeAdjEntityDTO entity)
        {
            // The key is checked before Init because Init needs it to load the order.
            CheckRequired(entity);
            Init(entity.SKU_PIECE_LOC_OPTIMIZE_ADJ_ID);
            CheckExists();
            CheckStausIsOpen();
            var order = relatedData.GetOrder();
            // Maps onto the loaded order instance, so fields the DTO does not map keep their
            // stored values before Update.
            Mapper.Map<SkuPieceLocOptimizeAdjEntityDTO, sku_piece_loc_optimize_adj>(entity, order);
            repository.Update(order);
        }

        /// <summary>
        /// 修改详情
        /// </summary>
        /// <param name="entity"></param>
        public void EditDetail(SkuPieceLocOptimizeAdjDetEditDTO entity)
        {
            CheckRequired(entity);
            Init(entity.SKU_PIECE_LOC_OPTIMIZE_ADJ_ID);
            CheckExists();
            CheckDetailExists(entity.GUID);
            // CheckDetailExists above has confirmed the match, so det is not null here.
            var det = relatedData.GetDetails().FirstOrDefault(f => f.GUID == entity.GUID);
            // Mapping onto det updates that instance in place, so source and det are the same
            // object passed to Update.
            var source = WmsAutoMapper.Mapper.Map<SkuPieceLocOptimizeAdjDetEditDTO, sku_piece_loc_optimize_adj_det>(entity, det);
            detailRepository.Update(source);
        }
        
        /// <summary>
        /// 详情：主表
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public sku_piece_loc_optimize_adj Get(string id)
        {
            // Direct lookup by key, with no Init or existence check.
            return repository.GetByID(id);
        }

        /// <summary>
        /// 查询：主表
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        public List<sku_piece_loc_optimize_adj> Search(SearchParameters search)
        {
            return repository.GetByPage(search, false);
        }

        /// <summary>
        /// 查询明细
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        public List<sku_piece_loc_optimize_adj_det> SearchDetail(SearchParameters search)
        {
            return detailRepository.GetByPage(search, false);
        }

        /// <summary>
        /// 补货设置调整
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        public List<replenishment_setting_adj> SearchReplenismentSettingAdj(SearchParameters search)
        {
            return replenishmentSettingAdjRepository.GetByPage(search, false);
        }

        /// <summary>
        /// 产生最大行号
        /// </summary>
        /// <returns></returns>
        private decimal GenerateMaxLineId()
        {
            return GetMaxLineId() + decimal.One;
        }

        /// <summary>
        /// 获取最大行号
        /// </summary>
        /// <returns></returns>
        private decimal GetMaxLineId()
        {
            // Union merges saved details with pending inserts for the same order id, dropping
            // duplicate rows; sorting descending puts the highest LINE_ID first.
            var lineids = relatedData.GetDetails().Union(temporaryInsertDetailData.Query(q => q.SKU_PIECE_LOC_OPTIMIZE_ADJ_ID == relatedData.OrderId)).Select(s => s.LINE_ID).OrderByDescending(o => o);
            // With no lines, FirstOrDefault returns the decimal default 0.
            return lineids.FirstOrDefault();
        }

        /// <summary>
        /// 生成订单状态
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        private List<sku_piece_loc_optimize_adj_sts> BuildStatus(string id, List<int> statusCodes)
        {
            var sts = new List<sku_piece_loc_optimize_adj_sts>();
            // Codes are sorted ascending and each is also its SEQ_NO, so steps [30, 10, 20]
            // produce rows in the order 10, 20, 30.
            foreach (var code in statusCodes.OrderBy(o => o))
            {
                var statusName = stepManager.GetSysCodeStepName(code);
                var item = new sku_piece_loc_optimize_adj_sts()
                {
                    GUID = CommonMethod.GenerateGUID(),
                    SEQ_NO = code,
                    STATUS = code,
                    STATUS_NAME = statusName,
                    SKU_PIECE_LOC_OPTIMIZE_ADJ_ID = id,
                };

                // Only the Open step row gets begin time, end time and the current user, which
                // records that step as done when the order is created.
                if (code == SkuPieceLocOptimizeAdjStep.Open)
                {
                    item.EXECUTE_B_DATE = DateTime.Now;
                    item.EXECUTE_E_DATE = DateTime.Now;
                    item.EXECUTE_BY = wmsWorkContext.Identity.UserId;
                }

                sts.Add(item);
            }

            return sts;
        }
    }
}
