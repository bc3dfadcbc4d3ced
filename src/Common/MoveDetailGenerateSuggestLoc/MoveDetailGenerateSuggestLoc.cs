/*
 * Fills the target location (`TO_LOC`) of selected open inventory-move lines by asking for one
 * suggested location per line. The factory resolves an implementation by mode name. `Init`
 * registers the move and a line filter in the shared related-data cache. `Execute` then validates,
 * preloads owner SKU data, and suggests a location for each line. The base class uses the move
 * service's default suggestion; one subclass adds a putaway rule, and the other tries a configured
 * list of strategies over a pre-filtered set of locations. Validation errors abort the whole call,
 * while per-line errors are collected as results.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.SuggestLoc;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SCM.WMS7.Service.Common.MoveDetailGenerateSuggestLoc
{
    public class MoveDetailGenerateSuggestLocBase : IMoveDetailGenerateSuggestLoc
    {
        #region Member

        protected IWmsWorkContext unity;
        protected CrudRepositoryBase repo;
        protected MoveSuggestLocEditDTO suggestLocSetting;
        protected Cache.ICacheInvMoveRelatedData relatedData;
        protected CacheOwnerInfo ownerInfo;
        protected IInvMoveService invMoveService;

        public MoveDetailGenerateSuggestLocBase(IWmsWorkContext unity)
        {
            this.unity = unity;
            this.repo = unity.Resolve<CrudRepositoryBase>();
            this.relatedData = unity.Resolve<Cache.ICacheInvMoveRelatedData>();
            this.ownerInfo = unity.Resolve<CacheOwnerInfo>();
            this.invMoveService = unity.Resolve<IInvMoveService>();
        }

        #endregion

        #region Property

        /// <summary>
        /// Both properties read through the cache that `Init` registers, so `Init` must run before
        /// `Execute`.
        /// </summary>
        protected inv_move Move => relatedData.GetOrder();
        protected List<inv_move_detail> MoveDetails => relatedData.GetDetails();
        /// <summary>
        /// A new options object is built on every access; `SuggestLocQty = 1` asks for a single
        /// location, and `LocCondition` narrows the location query.
        /// </summary>
        protected virtual SuggestLocOptions Options => new SuggestLocOptions { SuggestLocQty = 1, AppendLocCondition = LocCondition };
        private string locCondition;
        /// <summary>
        /// Computed on first use and then reused; null means not yet computed, and an empty
        /// condition string is cached like any other value.
        /// </summary>
        protected string LocCondition => locCondition == null ? locCondition = GetLocCondition() : locCondition;

        #endregion

        public void Init(string moveId, List<decimal> lineIds, MoveSuggestLocEditDTO suggestLocSetting)
        {
            this.suggestLocSetting = suggestLocSetting;
            // Only lines of `moveId` whose `LINE_ID` is in `lineIds` are registered; ids that
            // match nothing leave `MoveDetails` empty, which `CheckDetailExist` rejects.
            relatedData.Register(moveId, x => lineIds.Contains(x.LINE_ID));
        }

        public List<SyncResult> Execute()
        {
            // Order matters: validation must pass before data is loaded. A `BusinessException`
            // thrown here ends `Execute` with no results, unlike the per-line failures caught in
            // `Process`.
            Validate();
            PrepareData();
            return Process();
        }

        protected virtual void Validate()
        {
            CheckDetailExist();
            CheckDetailIsOpen();
        }

        protected virtual void PrepareData()
        {
            var skus = MoveDetails.Select(x => x.SKU_ID).Distinct().ToArray();
            // Loads SKU data and SKU rules for all distinct SKUs into the owner cache once, before
            // the per-line suggestion calls use them.
            ownerInfo.AddSkus(Move.OWNER_ID, skus);
            ownerInfo.AddSkuRules(Move.OWNER_ID, skus);
        }

        private List<SyncResult> Process()
        {
            var syncResults = new List<SyncResult>();
            foreach (var moveDetail in MoveDetails)
            {
                // A failure on one line is recorded as `N` with its `LINE_ID` and message, and the
                // loop goes on. Successful results carry no `DATA_ID`, so results are matched to
                // lines only by position.
                try
                {
                    var loc = GetSuggestLoc(moveDetail);
                    CheckSuggestLocIsEmpty(loc);
                    // `TO_LOC` is set only after the empty check passes, so a failed line keeps
                    // its previous target.
                    moveDetail.TO_LOC = loc;
                    syncResults.Add(new SyncResult { IS_OK = "Y" });
                }
                catch (Exception ex)
                {
                    syncResults.Add(new SyncResult { IS_OK = "N", DATA_ID = moveDetail.LINE_ID.ToString(), ERROR_MSG = ex.Message });
                }
            }
            return syncResults;
        }

        protected virtual string GetSuggestLoc(inv_move_detail moveDetail)
        {
            var request = GenerateSuggestLocRequest(moveDetail);
            // Takes the first returned location; an empty list gives null, which
            // `CheckSuggestLocIsEmpty` turns into a line failure.
            return invMoveService.CalcSuggestLocIds(request, Options).LocIds.FirstOrDefault();
        }

        protected SuggestLocRequestDTO GenerateSuggestLocRequest(inv_move_detail moveDetail)
        {
            return new SuggestLocRequestDTO
            {
                OwnerId = Move.OWNER_ID,
                SkuId = moveDetail.SKU_ID,
                LpnId = moveDetail.LPN_ID,
                CaseId = moveDetail.CASE_ID,
                KeyLot = moveDetail.KEY_LOT,
                Qty = moveDetail.MOVE_QTY.Value,
                PackId = moveDetail.PACK_ID
            };
        }

        /// <summary>
        /// Builds an SQL fragment where every clause begins with " AND ", so it can be appended to
        /// an existing WHERE clause. Example: `TO_AREA_ID` "A1,A2" resolving to zones Z1 and Z2,
        /// plus `TO_ZONE_ID` "Z2,Z3", gives " AND LOCATION.ZONE_ID IN ('Z1','Z2','Z3')". With no
        /// settings it returns an empty string.
        /// </summary>
        private string GetLocCondition()
        {
            var builder = new StringBuilder();
            var zoneIds = new List<string>();
            if (!string.IsNullOrEmpty(suggestLocSetting.TO_AREA_ID))
            {
                var areaIds = suggestLocSetting.TO_AREA_ID.Split(",");
                // Area ids are turned into the distinct zone ids listed for them in `area_detail`.
                zoneIds = repo.GetQueryableByQuery<area_detail>(x => areaIds.Contains(x.AREA_ID), false).Select(x => x.ZONE_ID).Distinct().ToList();
            }
            if (!string.IsNullOrEmpty(suggestLocSetting.TO_ZONE_ID))
            {
                // `Union` drops zones that appear both from areas and from the zone setting.
                zoneIds = zoneIds.Union(suggestLocSetting.TO_ZONE_ID.Split(',')).ToList();
            }
            if (zoneIds.Any())
            {
                builder.Append(" AND LOCATION.ZONE_ID IN ('" + string.Join("','", zoneIds.Select(EscapeSqlValue)) + "')");
            }
            if (!string.IsNullOrEmpty(suggestLocSetting.TO_LOC_USAGE))
            {
                builder.Append(" AND LOCATION.LOC_USAGE_SC = '" + EscapeSqlValue(suggestLocSetting.TO_LOC_USAGE) + "'");
            }
            if (!string.IsNullOrEmpty(suggestLocSetting.TO_LOC_PROPERTY))
            {
                builder.Append(" AND LOCATION.LOC_FLAG = '" + EscapeSqlValue(suggestLocSetting.TO_LOC_PROPERTY) + "'");
            }
            return builder.ToString();
        }

        private static string EscapeSqlValue(string value)
        {
            // Doubles single quotes so each value stays inside its quoted literal; null stays
            // null.
            return value?.Replace("'", "''");
        }

        private void CheckDetailExist()
        {
            if (!MoveDetails.Any())
            {
                throw new BusinessException(C.R("移动明细不存在或已被删除"));
            }
        }

        private void CheckDetailIsOpen()
        {
            // A single line that is not `New` rejects the whole batch, not just that line.
            if (MoveDetails.Any(x => x.MOVE_STATUS_SC != InvMoveStatus.New))
            {
                throw new BusinessException(C.R("存在非开放状态明细"));
            }
        }

        private void CheckSuggestLocIsEmpty(string loc)
        {
            if (string.IsNullOrEmpty(loc))
            {
                throw new BusinessException(C.R("没有可上架货位"));
            }
        }
    }

    /// <summary>
    /// Same flow as the base class, but suggestions follow the putaway rule named in the settings;
    /// validation additionally requires that rule id.
    /// </summary>
    public class MoveDetailGenerateSuggestLocByPutawayRule : MoveDetailGenerateSuggestLocBase
    {
        protected override SuggestLocOptions Options => new SuggestLocOptions { PutawayRuleId = suggestLocSetting.MOVE_PUTAWAY_RULE_ID, AppendLocCondition = LocCondition, SuggestLocQty = 1 };

        public MoveDetailGenerateSuggestLocByPutawayRule(IWmsWorkContext unity) : base(unity)
        {
        }

        protected override void Validate()
        {
            base.Validate();
            CheckPutawayRuleIdIsEmpty();
        }

        private void CheckPutawayRuleIdIsEmpty()
        {
            if (string.IsNullOrEmpty(suggestLocSetting.MOVE_PUTAWAY_RULE_ID))
            {
                throw new BusinessException(C.R("上架规则不能为空"));
            }
        }
    }

    /// <summary>
    /// Computes the candidate location list once per `Execute`, then for each line tries the
    /// configured strategies in order; the first strategy that returns a location wins.
    /// </summary>
    public class MoveDetailGenerateSuggestLocByStrategy : MoveDetailGenerateSuggestLocBase
    {
        public MoveDetailGenerateSuggestLocByStrategy(IWmsWorkContext unity) : base(unity)
        {
            this.suggestLocService = unity.Resolve<CustomizedSuggestLocService>();
        }

        private List<string> locIds;
        private Dictionary<string, SuggectLocConstraintSetting> strategyConstraintSettings;
        private CustomizedSuggestLocService suggestLocService;
        private List<string> strategies;
        private List<string> Strategies => strategies == null ? strategies = GetStrategies() : strategies;

        protected override void Validate()
        {
            base.Validate();
            CheckStrategyIsEmpty();
            // Requires at least a target zone or area, so the candidate query is meant to be
            // narrowed by location.
            CheckAreaOrZoneIsEmpty();
        }

        protected override void PrepareData()
        {
            base.PrepareData();
            PrepareLocIds();
            PrepareConstraintSetting();
        }

        protected override string GetSuggestLoc(inv_move_detail moveDetail)
        {
            var request = GenerateSuggestLocRequest(moveDetail);
            foreach (var strategy in Strategies)
            {
                // The service is re-initialised for each strategy with the same candidate list and
                // that strategy's constraint. A strategy value other than the five keys in
                // `PrepareConstraintSetting` throws `KeyNotFoundException`, which `Process`
                // records as a failure for that line.
                suggestLocService.Init(locIds, strategyConstraintSettings[strategy]);
                var loc = suggestLocService.CalcSuggestLocIds(request).FirstOrDefault();
                if (!string.IsNullOrEmpty(loc))
                {
                    return loc;
                }
            }
            // No strategy found a location; `CheckSuggestLocIsEmpty` then marks the line as
            // failed.
            return null;
        }

        private void PrepareLocIds()
        {
            // Candidates are active locations with status OK, further limited by the zone, usage
            // and flag conditions from `LocCondition`.
            var sql = "SELECT LOC FROM LOCATION WHERE LOCATION.IS_ACTIVE = 'Y' AND LOCATION.STATUS = 'OK' " + LocCondition;
            locIds = repo.SqlQuery<location>(sql).Select(x => x.LOC).ToList();
        }

        private void PrepareConstraintSetting()
        {
            strategyConstraintSettings = new Dictionary<string, SuggectLocConstraintSetting>
            {
                { "ForbidMixLot", new SuggectLocConstraintSetting { IS_FORBID_MIXLOT = "Y" } },
                { "SameLot", new SuggectLocConstraintSetting { IS_SAME_LOT = "Y" } },
                { "ForbidMixSku", new SuggectLocConstraintSetting { IS_FORBID_MIXSKU = "Y" } },
                { "SameSku", new SuggectLocConstraintSetting { IS_SAME_SKU = "Y" } },
                { "EmptyLoc", new SuggectLocConstraintSetting { IS_EMPTY_LOC = "Y" } },
            };
        }

        private List<string> GetStrategies()
        {
            var result = new List<string>();
            // Every settings property whose name contains "STRATEGY" is read by reflection;
            // sorting by name fixes the order in which the strategies are tried, and empty values
            // are skipped.
            foreach (var property in suggestLocSetting.GetType().GetProperties().Where(x => x.Name.Contains("STRATEGY")).OrderBy(x => x.Name).ToList())
            {
                var value = Convert.ToString(property.GetValue(suggestLocSetting));
                if (!string.IsNullOrEmpty(value))
                {
                    result.Add(value);
                }
            }
            return result;
        }

        private void CheckStrategyIsEmpty()
        {
            if (!Strategies.Any())
            {
                throw new BusinessException(C.R("策略不能为空"));
            }
        }

        private void CheckAreaOrZoneIsEmpty()
        {
            if (string.IsNullOrEmpty(suggestLocSetting.TO_ZONE_ID) && string.IsNullOrEmpty(suggestLocSetting.TO_AREA_ID))
            {
                throw new BusinessException(C.R("目标储区和目标区域必输一个"));
            }
        }
    }

    public class MoveDetailGenerateSuggestLocFactory
    {
        private IWmsWorkContext unity;

        public MoveDetailGenerateSuggestLocFactory(IWmsWorkContext unity)
        {
            this.unity = unity;
        }

        public IMoveDetailGenerateSuggestLoc Create(string suggestMode)
        {
            // The mode string is the registration name, so each suggestion mode needs a named
            // registration of `IMoveDetailGenerateSuggestLoc`.
            return unity.Resolve<IMoveDetailGenerateSuggestLoc>(suggestMode);
        }
    }
}
