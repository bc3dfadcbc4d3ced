/*
 * Picks storage locations for a put-away request. An abstract strategy supplies candidate location
 * ids, and CalcSuggestLocIds narrows and reorders them, then registers them one at a time on a
 * nested data provider. The strategy's constraints read that provider to judge the current
 * location. The provider loads stock lazily and per batch: by each stock row's location, or, when
 * the gray-box switch is on, by the LPNs counted as on each location. It then adds the incoming
 * quantity, weight and volume to each location's figures. The service instance keeps locations it
 * already suggested and virtual stock locked on them, so when the options ask for it a later
 * request tries those locations first and sees them as holding the SKU. An optional quantity-limit
 * constraint restricts the result to one location and publishes that location's limit in LimitQty.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Exceptions;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.SuggestLoc.Constraint;
using SCM.WMS7.Service.Common.SuggestLoc.LimitQtyConstraint;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Quantum.Framework;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Common.SuggestLoc
{
    public abstract partial class SuggestLocBaseService
    {
        /// <summary>
        /// Container the service resolves its collaborators from; the provider also resolves
        /// RepTemporaryData and reads the gray-box system switch through it.
        /// </summary>
        protected IWmsWorkContext unity;
        protected CrudRepositoryBase repository;
        protected CacheOwnerInfo ownerInfo;
        /// <summary>
        /// Location cache shared with the provider: Init preloads a batch of ids with RegisterIds,
        /// and Register selects the location that Loc then returns.
        /// </summary>
        private CacheLocationData locData;
        /// <summary>
        /// Null until SetOptions runs or Options is first read; the getter then falls back to one
        /// suggested location.
        /// </summary>
        private SuggestLocOptions options = null;

        /// <summary>
        /// Locations suggested by earlier calls on this instance, recorded only when
        /// Options.IsSuggestedPrioriry is set. The list is created on the first CalcSuggestLocIds
        /// and never cleared here, so it grows with every call and may hold repeats, which the
        /// Intersect in SortByPriority collapses.
        /// </summary>
        private List<String> priorityLocIds;
        /// <summary>
        /// Virtual stock placed on suggested locations, keyed by location and then by owner-and-SKU
        /// key. Each call hands this same dictionary object to its provider, so records added after
        /// one call are seen by the next.
        /// </summary>
        private Dictionary<String, Dictionary<String, List<vinventory>>> locLockInvs;

        protected UnitOfWorkWrap<scmwmsContext> unitofWorkWrap;

        /// <summary>
        /// All collaborators come from the container at construction, so it must be able to resolve
        /// them before the service is created.
        /// </summary>
        protected SuggestLocBaseService(IWmsWorkContext unity)
        {
            this.unity = unity;
            this.repository = unity.Resolve<CrudRepositoryBase>();
            this.ownerInfo = unity.Resolve<CacheOwnerInfo>();
            this.locData = unity.Resolve<CacheLocationData>();
            this.unitofWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
        }

        /// <summary>
        /// Read through this property rather than the field, so that a missing options object is
        /// replaced by the default before use.
        /// </summary>
        public SuggestLocOptions Options
        {
            get
            {
                if (options == null)
                {
                    InitOptions();
                }
                return options;
            }
        }
        /// <summary>
        /// Passing null leaves the field null, so the next read of Options installs the default of
        /// one location. A requested count above 100 is cut to 100, so 250 becomes 100. Zero or
        /// negative counts are kept here and only raised to 1 inside CalcSuggestLocIds.
        /// </summary>
        public void SetOptions(SuggestLocOptions options)
        {
            this.options = options;
            if (Options.SuggestLocQty > 100)
            {
                Options.SuggestLocQty= 100;
            }
        }

        private void InitOptions()
        {
            options = new SuggestLocOptions() { SuggestLocQty = 1 };
        }
        /// <summary>
        /// Runs at the start of each calculation so that a LimitQty from an earlier request does
        /// not carry over; the value stays null unless a location passes the limit check.
        /// </summary>
        protected void Reset()
        {
            LimitQty = null;
        }


        /// <summary>
        /// Candidate locations in preferred order; CalcSuggestLocIds treats a null return as an
        /// empty list.
        /// </summary>
        protected abstract List<String> GetSuggestLocIds(SuggestLocRequestDTO request);
        /// <summary>
        /// Turned by SuggectLocConstraintBuilder into the list of constraints each candidate must
        /// pass.
        /// </summary>
        protected abstract SuggectLocConstraintSetting InitConstraintSetting();

        /// <summary>
        /// Turned into the optional quantity-limit constraint; when the builder gives null, no
        /// limit applies and any SuggestLocQty is allowed.
        /// </summary>
        protected abstract SuggectLocLimitQtyConstraintSetting InitLimitQtyConstraintSetting();

        /// <summary>
        /// Limit of the location chosen under the quantity-limit constraint; null after a call that
        /// had no such constraint or found no location.
        /// </summary>
        public Decimal? LimitQty { get; private set; }

        /// <summary>
        /// With AssignLocIds given, only candidates also in that list remain, in the candidates'
        /// order and without repeats, and an empty AssignLocIds leaves nothing. Null means no
        /// restriction and returns the very list passed in.
        /// </summary>
        private List<String> FilterLocIds(List<String> locIds, SuggestLocRequestDTO request)
        {

            if (request.AssignLocIds != null)
            {
                return locIds.Intersect(request.AssignLocIds).ToList();
            }
            return locIds;
        }

        protected List<String> SortLoc(List<String> locIds)
        {
            locIds = SortByPriority(locIds);
            return locIds;
        }


        /// <summary>
        /// Moves earlier-suggested locations to the front and keeps the candidates' own order
        /// within each part. Example: candidates [A, B, C, D] with priority list [C, A] give [A, C,
        /// B, D]. The list is changed in place and returned, so the caller's list is reordered too.
        /// </summary>
        private List<String> SortByPriority(List<String> locIds)
        {
            var currPriorityLocIds = locIds.Intersect(priorityLocIds).ToList();
            if (currPriorityLocIds.Count == 0)
            {
                return locIds;
            }

            // Every copy is removed before InsertRange adds one back, so a priority location that
            // appeared twice among the candidates ends up once.
            locIds.RemoveAll(n => currPriorityLocIds.Contains(n));
            locIds.InsertRange(0, currPriorityLocIds);
            return locIds;
        }

        /// <summary>
        /// Runs once per calculation on the final result. The empty check matters because
        /// GenerateLockInv reads the first element and only guards against more than one.
        /// </summary>
        protected virtual void AfterSuggestLoc(List<String> suggestLocIds, SuggestLocRequestDTO request)
        {
            if (suggestLocIds.Count == 0)
            {
                return;
            }
            GenerateLockInv(suggestLocIds, request);

            AddPriorityLocIds(suggestLocIds);
        }

        /// <summary>
        /// Records a virtual stock line for the request on the single suggested location, so the
        /// next calculation on this instance treats the SKU, its key lot, LPN and case as present
        /// there. Nothing is recorded when locking is off or when more than one location was
        /// suggested.
        /// </summary>
        private void GenerateLockInv(List<String> suggestLocIds, SuggestLocRequestDTO request)
        {
            var virualInvQty = 1;

            if (!Options.IsLockInvSuggested || suggestLocIds.Count > 1)
            {
                return;
            }

            var locid = suggestLocIds.First();

            if (!locLockInvs.ContainsKey(locid))
            {
                locLockInvs.Add(locid, new Dictionary<string, List<vinventory>>());
            }
            // BuildLocInvSkuKeyLot looks these keys up with CommonMethod.GenerateUniqueKey(owner,
            // SKU), so both must give the same form for locked key lots to be merged.
            var attrKey = request.GenerateUniqueKey(nameof(request.OwnerId), nameof(request.SkuId));
            if (!locLockInvs[locid].ContainsKey(attrKey))
            {
                locLockInvs[locid].Add(attrKey, new List<vinventory>());
            }

            // Each call adds a new record, so repeated suggestions of one location and SKU pile
            // up. BuildLocInvInfo still counts each owner-and-SKU key of a locked location as
            // quantity 1, however many records it holds.
            locLockInvs[locid][attrKey].Add(new vinventory()
            {
                SKU_ID = request.SkuId,
                SKU_NAME = request.OwnerId,
                SKU_OWNER_ID = request.SkuOwnerId,
                LOC = locid,
                INV_QTY = 1,
                AVAILABLE_QTY = virualInvQty,
                KEY_LOT = request.KeyLot,
                LPN_ID = request.LpnId,
                CASE_ID = request.CaseId
            });
        }
        /// <summary>
        /// Appends without checking for repeats.
        /// </summary>
        private void AddPriorityLocIds(List<String> suggestLocIds)
        {
            if (!Options.IsSuggestedPrioriry)
            {
                return;
            }

            priorityLocIds.AddRange(suggestLocIds);
        }

        /// <summary>
        /// Zero means ten times the wanted count, so SuggestLocQty 3 gives batches of 30
        /// candidates. CalcSuggestLocIds raises any result below 1 to 1.
        /// </summary>
        private int GetSuggestLocBatchCount()
        {
            if (Options.SuggestLocBatchCount == 0)
            {
                return global::System.Convert.ToInt32((object)Options.SuggestLocQty) * 10;
            }

            return Options.SuggestLocBatchCount;
        }

        /// <summary>
        /// Location stock entry whose LPN and case lists load on first read. Each callback fills
        /// the list for every cached location at once, so one query serves the whole batch. If a
        /// callback leaves this entry's list null, every later read runs it again.
        /// </summary>
        public class LazyLocInvValid : LocInvValid
        {
            private Action initLpnFunc;
            private Action initCaseFunc;
            /// <summary>
            /// The optional function goes to LocInvValid unchanged; the provider supplies one only
            /// when IsKeepLocInvData is set.
            /// </summary>
            public LazyLocInvValid(Action initLpnFunc, Action initCaseFunc, Func<decimal> tempRepUnconfirmQtyFunc = null) : base(tempRepUnconfirmQtyFunc)
            {
                this.initLpnFunc = initLpnFunc;
                this.initCaseFunc = initCaseFunc;
            }
            private List<String> lpnIds;
            public override List<String> LpnIds
            {
                get
                {
                    if (lpnIds == null)
                    {
                        initLpnFunc();
                    }
                    return lpnIds;
                }
                set
                {
                    lpnIds = value;
                }
            }
            private List<String> caseIds;
            public override List<String> CaseIds
            {
                get
                {
                    if (caseIds == null)
                    {
                        initCaseFunc();
                    }
                    return caseIds;
                }
                set
                {
                    caseIds = value;
                }
            }
        }


        /// <summary>
        /// Item-group and item-class summaries that load on first read. Both group lists share one
        /// callback and both class lists share another, because each callback sets the stock-only
        /// list and the list that includes the incoming SKU together, for every cached location.
        /// </summary>
        private class LazySkuSummaryValid : SkuSummaryValid
        {
            private Action initSkuGroupFunc;
            private Action initSkuClassFunc;
            public LazySkuSummaryValid(Action initSkuGroupFunc, Action initSkuClassFunc)
            {
                this.initSkuGroupFunc = initSkuGroupFunc;
                this.initSkuClassFunc = initSkuClassFunc;
            }

            private List<String> invSkuGroupIds;
            public override List<String> InvSkuGroupIds
            {
                get
                {
                    if (invSkuGroupIds == null)
                    {
                        initSkuGroupFunc();
                    }
                    return invSkuGroupIds;
                }
                set
                {
                    invSkuGroupIds = value;
                }
            }

            private List<String> skuGroupIds;
            public override List<String> SkuGroupIds
            {
                get
                {
                    if (skuGroupIds == null)
                    {
                        initSkuGroupFunc();
                    }
                    return skuGroupIds;
                }
                set
                {
                    skuGroupIds = value;
                }
            }

            private List<String> invSkuClassIds;
            public override List<String> InvSkuClassIds
            {
                get
                {
                    if (invSkuClassIds == null)
                    {
                        initSkuClassFunc();
                    }
                    return invSkuClassIds;
                }
                set
                {
                    invSkuClassIds = value;
                }
            }

            private List<String> skuClassIds;
            public override List<String> SkuClassIds
            {
                get
                {
                    if (skuClassIds == null)
                    {
                        initSkuClassFunc();
                    }
                    return skuClassIds;
                }
                set
                {
                    skuClassIds = value;
                }
            }
        }
        /// <summary>
        /// Per-SKU key-lot lists of a location, both filled by one callback on first read. The
        /// callbacks set them only for owner-and-SKU pairs with stock rows, so the entry added for
        /// an incoming SKU with no stock there keeps null lists and reruns the callback on each
        /// read.
        /// </summary>
        private class LazyLocSkuValid : LocSkuValid
        {
            private Action initKeyLotFunc;
            public LazyLocSkuValid(Action initKeyLotFunc)
            {
                this.initKeyLotFunc = initKeyLotFunc;
            }

            private List<String> invKeyLots;
            public override List<String> InvKeyLots
            {
                get
                {
                    if (invKeyLots == null)
                    {
                        initKeyLotFunc();
                    }
                    return invKeyLots;
                }
                set
                {
                    invKeyLots = value;
                }
            }

            private List<String> keyLots;
            public override List<String> KeyLots
            {
                get
                {
                    if (keyLots == null)
                    {
                        initKeyLotFunc();
                    }
                    return keyLots;
                }
                set
                {
                    keyLots = value;
                }
            }
        }

        /// <summary>
        /// Resolved from the container per location when IsKeepLocInvData is set. Init must run
        /// before GetUnconfirmedQty, which sums REP_TASK_QTY of temporarily inserted replenishments
        /// whose TO_LOC is that location and gives 0 when there are none.
        /// </summary>
        private class RepTemporaryData
        {
            private ITemporaryInsertData<replenishment> temporary;
            private String locId;
            public RepTemporaryData(ITemporaryInsertData<replenishment> temporary)
            {
                this.temporary = temporary;
            }
            public void Init(String locId)
            {
                this.locId = locId;
            }
            public Decimal GetUnconfirmedQty()
            {
                return temporary.Query(n => n.TO_LOC == locId).Sum(n => n.REP_TASK_QTY).GetValueOrDefault();
            }
        }



        /// <summary>
        /// A quantity-limit constraint is allowed only with SuggestLocQty equal to 1; any other
        /// count throws before any candidate is checked. The throw sits outside the per-location
        /// catch, so it ends the whole calculation.
        /// </summary>
        private void CheckSuggestLocQty(SuggectLocLimitQtyConstraintBase limitQtyConstraint)
        {
            if (limitQtyConstraint != null && Options.SuggestLocQty != 1)
            {
                throw new BusinessException("设置货位限制约束条件时,只能推荐一个货位");
            }
        }

        /// <summary>
        /// A limit of zero or below throws a BusinessException, which the caller's catch turns into
        /// skipping this location. A positive limit is stored in LimitQty just before the location
        /// is accepted. Without a constraint nothing happens.
        /// </summary>
        private void CheckAndSetLimitQtyConstraint(SuggectLocLimitQtyConstraintBase constraint)
        {
            if (constraint == null)
            {
                return;
            }
            var limitQty = constraint.GetLimitQty();
            if (limitQty <= decimal.Zero)
            {
                throw new BusinessException(constraint.InvaildMsg);
            }
            LimitQty = limitQty;
        }

        /// <summary>
        /// Checks the constraints in list order against the location currently registered on the
        /// provider and stops at the first failure, so later constraints are not evaluated for that
        /// location. The thrown message carries the failed constraint's name and its message.
        /// </summary>
        private static void CheckConstraint(List<SuggectLocConstraintBase> constraints)
        {
            foreach (var constraint in constraints)
            {
                LogEx.LogInfo("约束[" + constraint.ConstraintName + "]检查开始");
                if (!constraint.IsValid())
                {
                    throw new BusinessException(String.Format("{0},检查失败,失败信息：{1}", constraint.ConstraintName, constraint.InvaildMsg));
                }
            }
        }

        /// <summary>
        /// The suggested locations for request: the strategy's candidates (GetSuggestLocIds),
        /// narrowed to AssignLocIds and ordered with earlier suggestions first (SortLoc), are checked
        /// in batches of GetSuggestLocBatchCount against the constraints of InitConstraintSetting on
        /// each location's stock; the first Options.SuggestLocQty that pass are returned. With a
        /// quantity-limit constraint (InitLimitQtyConstraintSetting) only one location may be asked
        /// for and its limit goes to LimitQty. AfterSuggestLoc then locks and remembers the result.
        /// </summary>
        public List<String> CalcSuggestLocIds(SuggestLocRequestDTO request)
        {
            Reset();
            // Both are created on the first call and then kept, so earlier suggestions and locks
            // on this instance affect later calls.
            priorityLocIds ??= new List<String>();
            locLockInvs ??= new Dictionary<String, Dictionary<String, List<vinventory>>>();
            // The resolved key lot is written back onto the request, so the provider, the
            // constraint builders and GenerateLockInv all see the same value.
            request.KeyLot = GetKeyLot(request);
            var result = new List<String>();
            // Steps run in this order: strategy candidates, then the AssignLocIds filter, then
            // earlier suggestions moved to the front.
            var locIds = SortLoc(FilterLocIds(GetSuggestLocIds(request) ?? new List<String>(), request));
            // With no candidates the method returns before AfterSuggestLoc, so nothing is locked
            // or remembered.
            if (locIds.Count == 0)
            {
                return result;
            }

            // A new provider is made for each call, so its LPN, replenishment and stock caches
            // last only for this calculation, while the lock dictionary is shared by reference.
            var provide = new SuggestLocLocInvVailditionDataServiceProvide(this);
            provide.SetTempInvs(locLockInvs);
            provide.SetSku(request.OwnerId, request.SkuOwnerId, request.SkuId);
            provide.SetPutIn(request.PutInDimension, request.Qty, request.KeyLot, request.LpnId, request.CaseId);
            // Constraints are built once per call and then re-evaluated for each registered
            // location, reading that location's data through the provider.
            var constraints = SuggectLocConstraintBuilder.Builder(InitConstraintSetting(), provide, request);
            var limitQtyConstraint = SuggectLocLimitQtyConstraintBuilder.Builder(InitLimitQtyConstraintSetting(), provide, request);
            CheckSuggestLocQty(limitQtyConstraint);

            // Both counts are floored at 1, so a zero or negative option still asks for one
            // location and checks at least one candidate per batch.
            var suggestLocQty = Math.Max(1, global::System.Convert.ToInt32((object)Options.SuggestLocQty));
            var batchCount = Math.Max(1, GetSuggestLocBatchCount());
            // Batches continue until the candidates run out or enough locations pass. Example:
            // SuggestLocQty 2 with batch count 0 gives batches of 20. With 45 candidates the
            // batches are 0–19, 20–39 and 40–44, and if two pass in the first batch no further
            // batch is loaded.
            for (int i = 0; i < locIds.Count && result.Count < suggestLocQty; i += batchCount)
            {
                var batch = locIds.Skip(i).Take(batchCount).ToList();
                // Init preloads the whole batch, so location data is fetched once per batch rather
                // than once per location.
                provide.Init(batch);
                foreach (var locId in batch)
                {
                    // Register must come before the checks, because the constraints read the
                    // current location from the provider.
                    provide.Register(locId);
                    try
                    {
                        CheckConstraint(constraints);
                        CheckAndSetLimitQtyConstraint(limitQtyConstraint);
                    }
                    catch (BusinessException ex)
                    {
                        // Only a BusinessException marks a location as unsuitable; any other
                        // exception ends the calculation.
                        LogEx.LogInfo("货位[" + locId + "]不可推荐:" + ex.Message);
                        continue;
                    }
                    result.Add(locId);
                    // With a limit constraint the count is 1, so stopping here keeps LimitQty at
                    // the accepted location's value.
                    if (result.Count >= suggestLocQty)
                    {
                        break;
                    }
                }
            }
            // Runs even when nothing was found; AfterSuggestLoc itself returns on an empty list.
            AfterSuggestLoc(result, request);
            return result;
        }

        /// <summary>
        /// For each template field, takes the same-named public property of objModel (names
        /// compared case-sensitively) and keeps its value. It skips absent properties, null or
        /// empty values, and int or decimal values equal to zero. Example: a property of type int?
        /// holding 0 is skipped, while one holding "A" is kept. A null model gives an empty
        /// dictionary, and a template listing one field twice makes Add throw.
        /// </summary>
        private Dictionary<String, object> GenerateLotDic(object objModel, List<lot_template_detail> lotTemplates)
        {
            var lotDic = new Dictionary<String, object>();
            if (objModel == null)
            {
                return lotDic;
            }
            var properties = objModel.GetType().GetProperties();
            foreach (var lotproitem in lotTemplates)
            {
                var property = properties.FirstOrDefault(f => f.Name.Equals(lotproitem.LOT_ATTR_FIELD));
                if (property == null)
                {
                    continue;
                }
                var value = property.GetValue(objModel);
                if (value == null || String.IsNullOrEmpty(value.ToString()))
                {
                    continue;
                }
                var isNumber = property.PropertyType == typeof(int?) || property.PropertyType == typeof(int) || property.PropertyType == typeof(decimal?) || property.PropertyType == typeof(decimal);
                // Zero is treated like an unset numeric attribute, so it never becomes a search
                // condition.
                if (isNumber && decimal.Parse(value.ToString()) == decimal.Zero)
                {
                    continue;
                }
                lotDic.Add(lotproitem.LOT_ATTR_FIELD, value);
            }
            return lotDic;
        }

        /// <summary>
        /// Uses the request's key lot when it has one. Otherwise it searches lot_key_attribute for
        /// a row matching owner, SKU and every mandatory-key lot attribute that the request's lot
        /// sets. It returns the first row's KEY_LOT, or DataNull.TheNull when no row matches.
        /// </summary>
        private String GetKeyLot(SuggestLocRequestDTO request)
        {
            if (!String.IsNullOrEmpty(request.KeyLot))
            {
                return request.KeyLot;
            }
            var searchParameters = new SearchParameters();
            // Only one row is needed.
            searchParameters.PageInfo.PageSize = 1;
            // The SKU, and with it the lot template, is looked up under SkuOwnerId when present
            // and OwnerId otherwise, while the search condition below always uses OwnerId.
            var sku = ownerInfo.GetSku(request.SkuOwnerId ?? request.OwnerId, request.SkuId);
            foreach (var item in GenerateLotDic(request.Lot, ownerInfo.GetLotTemplateDetails(sku.LOT_TEMPLATE_ID).Where(w => w.LOT_ATTR_MANDATORY_KEY == "Y").ToList()))
            {
                searchParameters.QueryModel.Items.Add(new ConditionItem() { Field = item.Key, Method = QueryMethod.Equal, Value = item.Value });
            }
            searchParameters.QueryModel.Items.Add(new ConditionItem() { Field = "OWNER_ID", Method = QueryMethod.Equal, Value = request.OwnerId });
            searchParameters.QueryModel.Items.Add(new ConditionItem() { Field = "SKU_ID", Method = QueryMethod.Equal, Value = request.SkuId });
            return repository.GetByPage<lot_key_attribute>(searchParameters, "", false).ToList().FirstOrDefault()?.KEY_LOT ?? DataNull.TheNull;
        }

        private partial class SuggestLocLocInvVailditionDataServiceProvide : ILocInvVailditionProvide
        {
            /// <summary>
            /// The provider reaches the service's repository, caches and container through this
            /// back reference. SetSku and SetPutIn fill the request fields below once per call,
            /// before any location is registered.
            /// </summary>
            private SuggestLocBaseService parent;
            private IEnumerable<String> locIds;
            /// <summary>
            /// In gray-box mode this holds every loaded LPN id after GrayBoxLoadLpn; after Register
            /// it holds only the current location's list, which GrayBoxBuildLocInvInfo queries.
            /// </summary>
            private List<String> lpnIds;
            /// <summary>
            /// Location id mapped to the LPN ids counted as on it in gray-box mode. It is created
            /// once per provider and never cleared, so entries from earlier batches stay and are
            /// not reloaded.
            /// </summary>
            private Dictionary<String, List<String>> grayBoxLpnDic;
            /// <summary>
            /// LPN records by id, filled by GrayBoxLoadLpn and GetLpn; whatever a GetLpn lookup
            /// returns is cached, so each id is fetched once.
            /// </summary>
            private Dictionary<String, lpn> lpnDic;
            /// <summary>
            /// Stock entries per location for the current batch. The dictionary is null until
            /// LocInvInfo is first read, and Init sets it back to null unless IsKeepLocInvData is
            /// set.
            /// </summary>
            private Dictionary<String, LocInvValid> locInvValidDic;
            private String skuOwnerId;
            private String ownerId;
            private String skuId;
            private DimensionDTO putinDimension;
            private decimal qty;
            private String keyLot;
            private String lpnId;
            private String caseId;
            private bool isLoadLoc;
            /// <summary>
            /// The service's lock dictionary, shared by reference.
            /// </summary>
            private Dictionary<String, Dictionary<String, List<vinventory>>> tempInvs;
            private Dictionary<String, List<vinventory>> tempLocInvs;
            /// <summary>
            /// Read once from the system switch when the provider is created, so a change to the
            /// switch takes effect from the next calculation.
            /// </summary>
            private bool IsGrayBox;

            /// <summary>
            /// False unless SetIsKeepLocInvData is called. When true, cached entries survive Init,
            /// and new entries get a function for the unconfirmed temporary replenishment quantity.
            /// </summary>
            public bool IsKeepLocInvData { get; private set; }

            public SuggestLocLocInvVailditionDataServiceProvide(SuggestLocBaseService parent)
            {
                this.parent = parent;
                lpnDic = new Dictionary<string, lpn>();
                IsGrayBox = CacheSysSetting.IsSettingSwitchOn(parent.unity, CacheSysSetting.GRAY_BOX_MODE_SWITCH, null);
                grayBoxLpnDic = new Dictionary<string, List<string>>();
            }

            public void SetTempInvs(Dictionary<string, Dictionary<string, List<vinventory>>> tempInvs)
            {
                this.tempInvs = tempInvs;
            }

            public void SetSku(string ownerId, string skuOwnerId, string skuId)
            {
                this.ownerId = ownerId;
                this.skuOwnerId = skuOwnerId;
                this.skuId = skuId;
            }
            public void SetPutIn(DimensionDTO dimension, decimal qty, string keyLot, string lpnId, string caseId)
            {
                this.keyLot = keyLot;
                this.putinDimension = dimension;
                this.qty = qty;
                this.lpnId = lpnId;
                this.caseId = caseId;
            }
            HashSet<String> repUnconfirmLocIds;
            /// <summary>
            /// Queried at most once per provider, when BuildLocInvInfo or GrayBoxBuildLocInvInfo
            /// first completes a new entry.
            /// </summary>
            private HashSet<String> RepUnconfirmLocIds
            {
                get
                {
                    if (repUnconfirmLocIds == null)
                    {
                        repUnconfirmLocIds = GetRepUnconfirmLocIds().ToHashSet();
                    }
                    return repUnconfirmLocIds;
                }
            }
            
            /// <summary>
            /// 获取存在未完成补货作业的货位
            /// </summary>
            /// <returns></returns>
            public List<String> GetRepUnconfirmLocIds()
            {
                var completedStatus = new String[] { ReplenishmentStatus.Conmplete.ToString(), ReplenishmentStatus.Closed.ToString() };
                return parent.repository.GetQueryableByQuery<replenishment>(n => !completedStatus.Contains(n.REPLENISHMENT_STATUS_SC) && String.IsNullOrEmpty(n.MOVE_ID), false).Select(n => n.TO_LOC).Distinct().ToList();
            }

            /// <summary>
            /// Non-gray mode resets the location cache and preloads the batch. Gray-box mode leaves
            /// that cache alone and loads LPNs instead, so Loc registers the cache on demand.
            /// </summary>
            public void Init(IEnumerable<String> locIds)
            {
                if (!IsKeepLocInvData)
                {
                    locInvValidDic = null;
                }
                if (!IsGrayBox)
                {
                    this.locIds = locIds;
                    parent.locData.Reset();
                    parent.locData.RegisterIds(locIds.ToList());
                }
                else
                {
                    this.locIds = locIds;
                    GrayBoxLoadLpn(locIds.ToList());
                }
            }
            /// <summary>
            /// Makes locId the location every provider property answers for. In gray-box mode, a
            /// Register with nothing loaded first calls Init for this single location, which also
            /// replaces locIds and, unless IsKeepLocInvData is set, drops cached entries. The
            /// location's LPN list then becomes lpnIds, and a location without a list gets an empty
            /// one added.
            /// </summary>
            public void Register(String locId)
            {
                LocId = locId;
                if (IsGrayBox)
                {
                    if (grayBoxLpnDic == null || grayBoxLpnDic.Count == 0)
                    {
                        Init(new List<string>() { LocId });
                    }
                    if (grayBoxLpnDic.ContainsKey(LocId))
                    {
                        lpnIds = grayBoxLpnDic[LocId];
                    }
                    else
                    {
                        lpnIds = new List<string>();
                        grayBoxLpnDic.Add(LocId, lpnIds);
                    }
                }
                else
                {
                    parent.locData.Register(LocId);
                }

            }

            /// <summary>
            /// Decides which LPNs count as on each location. These are the LPNs of Processing
            /// putaway tasks that target it or, when it has none, the pallets whose PALLET_POSITION
            /// is that location. A location with processing putaway LPNs keeps only those. The LPN
            /// records of both sets go into lpnDic, the first record kept per id, and locations
            /// with neither get an empty list.
            /// </summary>
            private void GrayBoxLoadLpn(List<string> locs)
            {
                if (!IsGrayBox)
                {
                    return;
                }
                var putawayOnhandAllocateLoc = parent.repository.GetByQuery<putaway_task_detail>(x => locs.Contains(x.SUGGEST_LOC) && x.PT_STATUS_SC == PutawayStatus.Processing && !String.IsNullOrEmpty(x.LPN_ID) && x.LPN_ID != "N/A",true, false);
                putawayOnhandAllocateLoc.GroupBy(g => g.SUGGEST_LOC).ToList().ForEach(f =>
                {
                    if (!grayBoxLpnDic.ContainsKey(f.Key))
                    {
                        grayBoxLpnDic.Add(f.Key, f.Select(s => s.LPN_ID).ToList());
                    }
                });
                var lpns = parent.repository.GetByQuery<lpn>(x => locs.Contains(x.PALLET_POSITION), true, false);
                lpns.GroupBy(g => g.PALLET_POSITION).ToList().ForEach(f =>
                {
                    if (!grayBoxLpnDic.ContainsKey(f.Key))
                    {
                        grayBoxLpnDic.Add(f.Key, f.Select(s => s.LPN_ID).ToList());
                    }
                });
                var processingLpnIds = putawayOnhandAllocateLoc.Select(s => s.LPN_ID).Distinct().ToList();
                // The putaway LPNs' own records are loaded because the gray-box stock queries
                // group each LPN's rows by that record's PALLET_POSITION.
                lpns.AddRange(parent.repository.GetByQuery<lpn>(x => processingLpnIds.Contains(x.LPN_ID), true, false));
                lpns.ForEach(f =>
                {
                    if (!lpnDic.ContainsKey(f.LPN_ID))
                    {
                        lpnDic.Add(f.LPN_ID, f);
                    }
                });
                // This covers every LPN loaded so far, across batches, until Register narrows it.
                lpnIds = lpnDic.Keys.ToList();
                locs.Where(w => !grayBoxLpnDic.Keys.Contains(w)).ToList().ForEach(f =>
                {
                    if (!grayBoxLpnDic.ContainsKey(f))
                    {
                        grayBoxLpnDic.Add(f, new List<string>());
                    }
                });
            }
            public String LocId { get; private set; }

            /// <summary>
            /// Looked up again on every read through the owner cache under skuOwnerId;
            /// BuildLocInvInfo uses its weight and volume.
            /// </summary>
            public sku Sku
            {
                get
                {
                    return parent.ownerInfo.GetSku(skuOwnerId, skuId);
                }
            }
            public sku_rule SkuRule
            {
                get
                {
                    return parent.ownerInfo.GetSkuRule(skuOwnerId, skuId);
                }
            }

            /// <summary>
            /// In gray-box mode Init never registers the batch on the location cache, so the first
            /// read does it here with the batch and the current location.
            /// </summary>
            public location Loc
            {
                get
                {
                    if (!parent.locData.IsRegistered)
                    {
                        InitLoc();
                    }
                    return parent.locData.GetLocation();
                }
            }

            private void InitLoc()
            {
                parent.locData.RegisterIds(locIds.ToList());
                parent.locData.Register(LocId);
                isLoadLoc = true;
            }

            /// <summary>
            /// The first read in a batch builds entries from one stock query: the whole batch in
            /// non-gray mode, or the current location's LPNs in gray-box mode. A location still
            /// missing afterwards gets only its own entry through isOnlyBuildLoc, so the stock is
            /// not queried again.
            /// </summary>
            public LocInvValid LocInvInfo
            {
                get
                {
                    if (locInvValidDic == null)
                    {
                        if (!IsGrayBox)
                            BuildLocInvInfo();
                        else
                            GrayBoxBuildLocInvInfo();
                    }
                    if (!locInvValidDic.ContainsKey(LocId))
                    {
                        if (!IsGrayBox)
                            BuildLocInvInfo(true);
                        else
                            GrayBoxBuildLocInvInfo(true);
                    }
                        
                    return locInvValidDic[LocId];
                }
            }
            /// <summary>
            /// Fetches an LPN once and caches the result.
            /// </summary>
            public lpn GetLpn(string lpnId)
            {
                if (!lpnDic.ContainsKey(lpnId))
                {
                    lpnDic.Add(lpnId, parent.repository.Get<lpn>(n => n.LPN_ID == lpnId));
                }
                return lpnDic[lpnId];
            }
            /// <summary>
            /// Fills both key-lot lists for every owner and SKU stocked on the batch's locations.
            /// Example: stock key lots [K1, K2], incoming K3 and a locked K4 give InvKeyLots [K1,
            /// K2] and KeyLots [K1, K2, K3, K4]. It indexes locInvValidDic and LocSkuVaild
            /// directly, so BuildLocInvInfo must already have made entries for every stocked
            /// location in locIds.
            /// </summary>
            private void BuildLocInvSkuKeyLot()
            {
                var sql = parent.repository.GetQueryableByQuery<inv_lot_loc_lpn_case>(n => locIds.Contains(n.LOC) && n.INV_QTY > decimal.Zero, false).GroupBy(n => new { n.LOC, n.OWNER_ID, n.SKU_ID, n.KEY_LOT }).Select(n => new { n.Key.LOC, n.Key.OWNER_ID, n.Key.SKU_ID, n.Key.KEY_LOT }).ToList().GroupBy(n => n.LOC).ToList();
                foreach (var item in sql)
                {
                    var locInvInfo = locInvValidDic[item.Key];
                    foreach (var skuItem in item.GroupBy(n => CommonMethod.GenerateUniqueKey(n.OWNER_ID, n.SKU_ID)))
                    {
                        var invKeyLots = skuItem.Select(n => n.KEY_LOT).ToList();
                        locInvInfo.LocSkuVaild[skuItem.Key].InvKeyLots = invKeyLots;
                        if (!String.IsNullOrEmpty(keyLot) && !invKeyLots.Contains(keyLot))
                        {
                            var keyLots = new List<String>(invKeyLots);
                            keyLots.Add(keyLot);
                            locInvInfo.LocSkuVaild[skuItem.Key].KeyLots = keyLots;
                        }
                        else
                        {
                            locInvInfo.LocSkuVaild[skuItem.Key].KeyLots = new List<String>(invKeyLots);
                        }
                        // Locked key lots go only into KeyLots; InvKeyLots stays the real stock.
                        var locTempInvs = tempInvs != null && tempInvs.ContainsKey(item.Key) ? tempInvs[item.Key] : null;
                        if (locTempInvs != null && locTempInvs.ContainsKey(skuItem.Key))
                        {
                            foreach (var tempLocInv in locTempInvs[skuItem.Key].Where(n => !String.IsNullOrEmpty(n.KEY_LOT)).Select(n => n.KEY_LOT).Distinct().ToList())
                            {
                                if (!locInvInfo.LocSkuVaild[skuItem.Key].KeyLots.Contains(tempLocInv))
                                {
                                    locInvInfo.LocSkuVaild[skuItem.Key].KeyLots.Add(tempLocInv);
                                }
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// The SKUs in stock per cached location: by the stock rows' LOC, or in gray-box mode by
            /// the pallet position of the rows' LPN (as GrayBoxBuildLocInvInfo groups them).
            /// </summary>
            private Dictionary<String, List<String>> GetLocInvSkuIds()
            {
                if (!IsGrayBox)
                {
                    var locs = locInvValidDic.Keys.ToList();
                    return parent.repository.GetQueryableByQuery<inv_lot_loc_lpn_case>(n => locs.Contains(n.LOC) && n.INV_QTY > decimal.Zero, false)
                        .Select(n => new { n.LOC, n.SKU_ID }).Distinct().ToList()
                        .GroupBy(n => n.LOC).ToDictionary(n => n.Key, n => n.Select(m => m.SKU_ID).Distinct().ToList());
                }
                // Gray-box rows are read by LPN, leave out stock at STAGE, and are dropped when
                // their LPN has no loaded record.
                var lpns = grayBoxLpnDic.Values.SelectMany(n => n).Distinct().ToList();
                return parent.repository.GetQueryableByQuery<inv_lot_loc_lpn_case>(n => lpns.Contains(n.LPN_ID) && n.INV_QTY > decimal.Zero && n.LOC != "STAGE", false)
                    .Select(n => new { n.LPN_ID, n.SKU_ID }).Distinct().ToList()
                    .Where(n => lpnDic.ContainsKey(n.LPN_ID) && lpnDic[n.LPN_ID] != null)
                    .GroupBy(n => lpnDic[n.LPN_ID].PALLET_POSITION).ToDictionary(n => n.Key, n => n.Select(m => m.SKU_ID).Distinct().ToList());
            }

            /// <summary>
            /// Sets, on every cached location, the distinct values that getValue gives for the SKUs in
            /// stock (setInv) and the same plus the value of the SKU being put away (setAll), like the
            /// key lots in BuildLocInvSkuKeyLot.
            /// </summary>
            private void SetLocInvSkuValues(Func<List<String>, Dictionary<String, String>> getValues, Action<SkuSummaryValid, List<String>> setInv, Action<SkuSummaryValid, List<String>> setAll)
            {
                var locSkus = GetLocInvSkuIds();
                // The incoming SKU is added so that its value comes from the same query.
                var skuIds = locSkus.Values.SelectMany(n => n).ToList();
                if (!String.IsNullOrEmpty(skuId)) skuIds.Add(skuId);
                var values = getValues(skuIds.Distinct().ToList());
                String own = !String.IsNullOrEmpty(skuId) && values.ContainsKey(skuId) ? values[skuId] : null;
                foreach (var item in locInvValidDic)
                {
                    // Entries without a SkuSummary object have nowhere to store the lists.
                    if (item.Value.SkuSummary == null) continue;
                    // Example: stock SKUs S1 and S2 both in group G1 and an incoming SKU in G2
                    // give the stock list [G1] and the full list [G1, G2]. Empty values are left
                    // out.
                    var invValues = (locSkus.ContainsKey(item.Key) ? locSkus[item.Key] : new List<String>())
                        .Where(values.ContainsKey).Select(n => values[n]).Where(n => !String.IsNullOrEmpty(n)).Distinct().ToList();
                    setInv(item.Value.SkuSummary, invValues);
                    var allValues = new List<String>(invValues);
                    if (!String.IsNullOrEmpty(own) && !allValues.Contains(own)) allValues.Add(own);
                    setAll(item.Value.SkuSummary, allValues);
                }
            }

            /// <summary>The item groups (sku_rule.SKU_GROUP1, as LocStrategySkuGroupCountLimit reads them) per location.</summary>
            private void BuildLocInvSummarySkuGroupId()
            {
                // Several rows for one SKU id collapse to the first row's value.
                SetLocInvSkuValues(ids => parent.repository.GetQueryableByQuery<sku_rule>(n => ids.Contains(n.SKU_ID), false).Select(n => new { n.SKU_ID, n.SKU_GROUP1 }).ToList()
                        .GroupBy(n => n.SKU_ID).ToDictionary(n => n.Key, n => n.First().SKU_GROUP1),
                    (summary, v) => summary.InvSkuGroupIds = v, (summary, v) => summary.SkuGroupIds = v);
            }

            /// <summary>The item classes (sku.SKU_CLASS_ID, as LocStrategySkuTypeCountLimit reads them) per location.</summary>
            private void BuildLocInvSummarySkuClassId()
            {
                SetLocInvSkuValues(ids => parent.repository.GetQueryableByQuery<sku>(n => ids.Contains(n.SKU_ID), false).Select(n => new { n.SKU_ID, n.SKU_CLASS_ID }).ToList()
                        .GroupBy(n => n.SKU_ID).ToDictionary(n => n.Key, n => n.First().SKU_CLASS_ID),
                    (summary, v) => summary.InvSkuClassIds = v, (summary, v) => summary.SkuClassIds = v);
            }

            /// <summary>
            /// Gray-box mode reuses the plain builder; the pallet-position grouping happens inside
            /// GetLocInvSkuIds when IsGrayBox is set.
            /// </summary>
            private void GrayBoxBuildLocInvSummarySkuGroupId() => BuildLocInvSummarySkuGroupId();

            private void GrayBoxBuildLocInvSummarySkuClassId() => BuildLocInvSummarySkuClassId();

            /// <summary>
            /// Sets, on every cached location, the distinct non-empty values of field (LPN_ID / CASE_ID)
            /// of its stock rows; in gray-box mode the LPN ids are the location's pallets.
            /// </summary>
            private void SetLocInvKeys(Func<inv_lot_loc_lpn_case, String> field, Action<LocInvValid, List<String>> set, bool isLpn)
            {
                Dictionary<String, List<String>> byLoc;
                if (IsGrayBox && isLpn)
                {
                    // In gray-box mode the LPN list is the location's LPNs from GrayBoxLoadLpn,
                    // whether or not they hold stock.
                    byLoc = grayBoxLpnDic;
                }
                else if (IsGrayBox)
                {
                    var lpns = grayBoxLpnDic.Values.SelectMany(n => n).Distinct().ToList();
                    byLoc = parent.repository.GetQueryableByQuery<inv_lot_loc_lpn_case>(n => lpns.Contains(n.LPN_ID) && n.INV_QTY > decimal.Zero && n.LOC != "STAGE", false).ToList()
                        .Where(n => lpnDic.ContainsKey(n.LPN_ID) && lpnDic[n.LPN_ID] != null)
                        .GroupBy(n => lpnDic[n.LPN_ID].PALLET_POSITION).ToDictionary(n => n.Key, n => n.Select(field).ToList());
                }
                else
                {
                    var locs = locInvValidDic.Keys.ToList();
                    byLoc = parent.repository.GetQueryableByQuery<inv_lot_loc_lpn_case>(n => locs.Contains(n.LOC) && n.INV_QTY > decimal.Zero, false).ToList()
                        .GroupBy(n => n.LOC).ToDictionary(n => n.Key, n => n.Select(field).ToList());
                }
                // Every cached entry is overwritten, including plain ones whose lists came from
                // locked virtual stock. Values that are empty or "N/A" are dropped and repeats
                // removed.
                foreach (var item in locInvValidDic)
                {
                    var keys = byLoc.ContainsKey(item.Key) ? byLoc[item.Key] : new List<String>();
                    set(item.Value, keys.Where(n => !String.IsNullOrEmpty(n) && n != "N/A").Distinct().ToList());
                }
            }

            private void BuildLocInvLpnId() => SetLocInvKeys(n => n.LPN_ID, (loc, v) => loc.LpnIds = v, true);

            private void BuildLocInvCaseId() => SetLocInvKeys(n => n.CASE_ID, (loc, v) => loc.CaseIds = v, false);

            /// <summary>
            /// As BuildLocInvSkuKeyLot, for gray-box mode: the key lots of the stock on each location's
            /// pallets, per owner and SKU, plus the key lot being put away.
            /// </summary>
            private void GrayBoxBuildLocInvSkuKeyLot()
            {
                var lpns = grayBoxLpnDic.Values.SelectMany(n => n).Distinct().ToList();
                var rows = parent.repository.GetQueryableByQuery<inv_lot_loc_lpn_case>(n => lpns.Contains(n.LPN_ID) && n.INV_QTY > decimal.Zero && n.LOC != "STAGE", false)
                    .Select(n => new { n.LPN_ID, n.OWNER_ID, n.SKU_ID, n.KEY_LOT }).Distinct().ToList()
                    .Where(n => lpnDic.ContainsKey(n.LPN_ID) && lpnDic[n.LPN_ID] != null)
                    .GroupBy(n => lpnDic[n.LPN_ID].PALLET_POSITION);
                foreach (var item in rows)
                {
                    // Unlike the non-gray version, locations and SKUs without a cached entry are
                    // skipped, and locked key lots are not merged in.
                    if (!locInvValidDic.ContainsKey(item.Key)) continue;
                    var locInvInfo = locInvValidDic[item.Key];
                    foreach (var skuItem in item.GroupBy(n => CommonMethod.GenerateUniqueKey(n.OWNER_ID, n.SKU_ID)))
                    {
                        if (!locInvInfo.LocSkuVaild.ContainsKey(skuItem.Key)) continue;
                        var invKeyLots = skuItem.Select(n => n.KEY_LOT).Distinct().ToList();
                        locInvInfo.LocSkuVaild[skuItem.Key].InvKeyLots = invKeyLots;
                        var keyLots = new List<String>(invKeyLots);
                        if (!String.IsNullOrEmpty(keyLot) && !keyLots.Contains(keyLot))
                        {
                            keyLots.Add(keyLot);
                        }
                        locInvInfo.LocSkuVaild[skuItem.Key].KeyLots = keyLots;
                    }
                }
            }

            /// <summary>
            /// With isOnlyBuildLoc false, as on the first read of a batch, it queries summed
            /// positive stock per location, owner, SKU owner and SKU; with true it adds only the
            /// current location. Either way the current location ends with an entry: a lazy stock
            /// entry, a virtual entry from locked stock, or an empty one.
            /// </summary>
            private void BuildLocInvInfo(bool isOnlyBuildLoc = false)
            {
                if (locInvValidDic != null && locInvValidDic.ContainsKey(LocId))
                {
                    return;
                }
                // Snapshot of the locations cached before this call; the final loop skips them so
                // their incoming figures are not added twice.
                var builtLocIds = locInvValidDic == null ? new HashSet<String>() : new HashSet<String>(locInvValidDic.Keys);

                if (!isOnlyBuildLoc)
                {
                    var newLocIds = locIds;
                    if (locInvValidDic != null)
                    {
                        //只查询新增部分货位
                        newLocIds = locIds.Except(locInvValidDic.Keys).ToArray();
                    }

                    var sql = parent.repository.GetQueryableByQuery<inv_lot_loc_lpn_case>(n => newLocIds.Contains(n.LOC) && n.INV_QTY > decimal.Zero, false).GroupBy(n => new { n.LOC, n.OWNER_ID, n.SKU_OWNER_ID, n.SKU_ID }).Select(n => new { n.Key.LOC, n.Key.OWNER_ID, n.Key.SKU_OWNER_ID, n.Key.SKU_ID, INV_QTY = n.Sum(m => m.INV_QTY) }).ToList().GroupBy(n => n.LOC).ToDictionary(n => n.Key, n =>
                    {
                        Func<decimal> repUnconfirmQtyFunc = null;
                        if (IsKeepLocInvData)
                        {
                            var repTemporaryData = parent.unity.Resolve<RepTemporaryData>();
                            repTemporaryData.Init(n.Key);
                            repUnconfirmQtyFunc = repTemporaryData.GetUnconfirmedQty;
                        }
                        // Entries from the query are lazy: LPNs, cases, key lots and item
                        // summaries load for all entries on the first read of any of them.
                        return (LocInvValid)new LazyLocInvValid(BuildLocInvLpnId, BuildLocInvCaseId, repUnconfirmQtyFunc)
                        {
                            LocSkuVaild = n.ToDictionary(m => CommonMethod.GenerateUniqueKey(m.OWNER_ID, m.SKU_ID), m => (LocSkuValid)new LazyLocSkuValid(BuildLocInvSkuKeyLot) { InvQty = m.INV_QTY })
                            ,
                            SkuSummary = new LazySkuSummaryValid(BuildLocInvSummarySkuGroupId, BuildLocInvSummarySkuClassId)
                        };
                    });


                    if (locInvValidDic == null)
                    {
                        locInvValidDic = sql;
                    }
                    else
                    {
                        foreach (var item in sql)
                        {
                            locInvValidDic.Add(item.Key, item.Value);
                        }
                    }
                }


                // Key of the incoming owner and SKU, in the same form as the LocSkuVaild keys.
                var attrKey = CommonMethod.GenerateUniqueKey(ownerId, skuId);
                if (!locInvValidDic.ContainsKey(LocId))
                {
                    //判断有没有当前操作的货位
                    Func<decimal> repUnconfirmQtyFunc = null;
                    if (IsKeepLocInvData)
                    {
                        var repTemporaryData = parent.unity.Resolve<RepTemporaryData>();
                        repTemporaryData.Init(LocId);
                        repUnconfirmQtyFunc = repTemporaryData.GetUnconfirmedQty;
                    }
                    // A location known only through locked virtual stock gets non-lazy lists from
                    // those records. Each owner-and-SKU key counts as quantity 1 and is marked
                    // virtual, so it adds nothing to InvOriginalQty.
                    if (tempInvs != null && tempInvs.ContainsKey(LocId))
                    {
                        locInvValidDic.Add(LocId, new LocInvValid(repUnconfirmQtyFunc)
                        {
                            LpnIds = tempInvs[LocId].SelectMany(n => n.Value).Where(n => !String.IsNullOrEmpty(n.LPN_ID.GetRealString())).Select(n => n.LPN_ID).Distinct().ToList(),
                            CaseIds = tempInvs[LocId].SelectMany(n => n.Value).Where(n => !String.IsNullOrEmpty(n.CASE_ID.GetRealString())).Select(n => n.CASE_ID).Distinct().ToList(),
                            LocSkuVaild = tempInvs[LocId].ToDictionary(m => m.Key, m => new LocSkuValid() { InvKeyLots = m.Value.Select(n => n.KEY_LOT).Distinct().ToList(), KeyLots = m.Value.Select(n => n.KEY_LOT).Distinct().ToList(), InvQty = 1, IsGenerateVirualInv = true }),
                            SkuSummary = new SkuSummaryValid()
                            {
                                SkuClassIds = new List<String>(),
                                SkuGroupIds = new List<String>(),
                                InvSkuClassIds = new List<String>(),
                                InvSkuGroupIds = new List<String>()
                            }
                        });
                    }
                    else
                    {
                        // With no stock and no lock the entry starts with no SKUs, and the loop
                        // below adds the incoming SKU to it.
                        locInvValidDic.Add(LocId, new LocInvValid(repUnconfirmQtyFunc) { LocSkuVaild = new Dictionary<string, LocSkuValid>() });
                    }
                }



                // This runs over the locations added by this call; locations cached earlier keep
                // their incoming-goods figures. Set qty and the SKU before this is reached.
                foreach (var item in locInvValidDic)
                {
                    var locInvInfo = item.Value;
                    Dictionary<string, LocSkuValid> locInvVaildDic = locInvInfo.LocSkuVaild;

                    if (tempInvs != null)
                    {
                        // tempLocInvs holds whichever location this loop visited last.
                        tempLocInvs = tempInvs.ContainsKey(item.Key) ? tempInvs[item.Key] : null;
                    }
                    if (builtLocIds.Contains(item.Key))
                    {
                        continue;
                    }

                    // The incoming SKU gets a virtual entry when the location has none for it, so
                    // its InvQty can be raised below.
                    if (!locInvVaildDic.ContainsKey(attrKey))
                    {
                        locInvVaildDic.Add(attrKey, new LazyLocSkuValid(BuildLocInvSkuKeyLot) { IsGenerateVirualInv = true });
                    }
                    // Example: 10 units of the incoming SKU and 5 of another, qty 4, GROSS_WGT 2,
                    // VOLUME 0.5, no dimension. This gives InvOriginalQty 15, InvQty 19, the SKU's
                    // InvQty 14, UsedWeight 2×15+2×4 = 38 and UsedVolume 0.5×15+0.5×4 = 9.5.
                    locInvInfo.InvOriginalQty = locInvVaildDic.Where(n => !n.Value.IsGenerateVirualInv).Sum(n => n.Value.InvQty);
                    locInvInfo.InvQty = locInvInfo.InvOriginalQty + qty;
                    locInvVaildDic[attrKey].InvQty += qty;

                    // Stock already on the location is weighed with the incoming SKU's weight and
                    // volume, whatever SKUs it holds.
                    locInvInfo.UsedWeight = Sku.GROSS_WGT.GetValueOrDefault() * locInvInfo.InvOriginalQty;
                    locInvInfo.UsedVolume = Sku.VOLUME.GetValueOrDefault() * locInvInfo.InvOriginalQty;

                    // A given put-in dimension replaces the SKU-based weight and volume of the
                    // incoming quantity.
                    if (putinDimension != null)
                    {
                        locInvInfo.UsedWeight += putinDimension.Weight;
                        locInvInfo.UsedVolume += putinDimension.Volume;
                    }
                    else
                    {
                        locInvInfo.UsedWeight += Sku.GROSS_WGT.GetValueOrDefault() * qty;
                        locInvInfo.UsedVolume += Sku.VOLUME.GetValueOrDefault() * qty;
                    }

                    // This is a flag, not a quantity: 1 when any open replenishment targets the
                    // location, else 0.
                    locInvInfo.LOC_REP_UNCONFIRM_QTY = RepUnconfirmLocIds.Contains(item.Key) ? 1 : 0;
                }
            }

            /// <summary>
            /// Gray-box counterpart of BuildLocInvInfo. Stock is read by LPN, leaving out STAGE,
            /// and grouped into locations by each LPN's PALLET_POSITION. The fallback entries for
            /// the current location get no replenishment function, even with IsKeepLocInvData set.
            /// </summary>
            private void GrayBoxBuildLocInvInfo(bool isOnlyBuildLoc = false)
            {
                if (locInvValidDic != null && locInvValidDic.ContainsKey(LocId))
                {
                    return;
                }
                var builtLocIds = locInvValidDic == null ? new HashSet<String>() : new HashSet<String>(locInvValidDic.Keys);

                if (!isOnlyBuildLoc)
                {
                    // After Register, lpnIds holds only the current location's LPNs, so a first
                    // build covers the locations where those pallets stand.
                    var newlpnIds = lpnIds;
                    // Reading LpnIds on cached lazy entries runs BuildLocInvLpnId for all of them.
                    if (locInvValidDic != null)
                    {
                        //只查询新增部分lpn
                        newlpnIds = lpnIds.Except(locInvValidDic.SelectMany(s=>s.Value.LpnIds)).ToList();
                    }

                    // lpnDic is indexed without a check, so every LPN queried here must have been
                    // loaded by GrayBoxLoadLpn.
                    var sql = parent.repository.GetQueryableByQuery<inv_lot_loc_lpn_case>(n => newlpnIds.Contains(n.LPN_ID) && n.INV_QTY > decimal.Zero && n.LOC != "STAGE", false).GroupBy(n => new { n.LPN_ID, n.OWNER_ID, n.SKU_OWNER_ID, n.SKU_ID }).Select(n => new { n.Key.LPN_ID, n.Key.OWNER_ID, n.Key.SKU_OWNER_ID, n.Key.SKU_ID, INV_QTY = n.Sum(m => m.INV_QTY) }).ToList().GroupBy(n => lpnDic[n.LPN_ID].PALLET_POSITION).ToDictionary(n => n.Key, n =>
                    {
                        Func<decimal> repUnconfirmQtyFunc = null;
                        if (IsKeepLocInvData)
                        {
                            var repTemporaryData = parent.unity.Resolve<RepTemporaryData>();
                            repTemporaryData.Init(n.Key);
                            repUnconfirmQtyFunc = repTemporaryData.GetUnconfirmedQty;
                        }
                        return (LocInvValid)new LazyLocInvValid(BuildLocInvLpnId, BuildLocInvCaseId, repUnconfirmQtyFunc)
                        {
                            LocSkuVaild = n.ToDictionary(m => CommonMethod.GenerateUniqueKey(m.OWNER_ID, m.SKU_ID), m => (LocSkuValid)new LazyLocSkuValid(GrayBoxBuildLocInvSkuKeyLot) { InvQty = m.INV_QTY })
                            ,
                            SkuSummary = new LazySkuSummaryValid(GrayBoxBuildLocInvSummarySkuGroupId, GrayBoxBuildLocInvSummarySkuClassId)
                        };
                    });


                    if (locInvValidDic == null)
                    {
                        locInvValidDic = sql;
                    }
                    else
                    {
                        foreach (var item in sql)
                        {
                            locInvValidDic.Add(item.Key, item.Value);
                        }
                    }
                }


                // From here the steps and figures match BuildLocInvInfo, apart from the callbacks
                // and the null replenishment function.
                var attrKey = CommonMethod.GenerateUniqueKey(ownerId, skuId);
                if (!locInvValidDic.ContainsKey(LocId))
                {
                    //判断有没有当前操作的货位
                    if (tempInvs != null && tempInvs.ContainsKey(LocId))
                    {
                        locInvValidDic.Add(LocId, new LocInvValid(null)
                        {
                            LpnIds = tempInvs[LocId].SelectMany(n => n.Value).Where(n => !String.IsNullOrEmpty(n.LPN_ID.GetRealString())).Select(n => n.LPN_ID).Distinct().ToList(),
                            CaseIds = tempInvs[LocId].SelectMany(n => n.Value).Where(n => !String.IsNullOrEmpty(n.CASE_ID.GetRealString())).Select(n => n.CASE_ID).Distinct().ToList(),
                            LocSkuVaild = tempInvs[LocId].ToDictionary(m => m.Key, m => new LocSkuValid() { InvKeyLots = m.Value.Select(n => n.KEY_LOT).Distinct().ToList(), KeyLots = m.Value.Select(n => n.KEY_LOT).Distinct().ToList(), InvQty = 1, IsGenerateVirualInv = true }),
                            SkuSummary = new SkuSummaryValid()
                            {
                                SkuClassIds = new List<String>(),
                                SkuGroupIds = new List<String>(),
                                InvSkuClassIds = new List<String>(),
                                InvSkuGroupIds = new List<String>()
                            }
                        });
                    }
                    else
                    {
                        locInvValidDic.Add(LocId, new LocInvValid(null) { LocSkuVaild = new Dictionary<string, LocSkuValid>() });
                    }
                }



                foreach (var item in locInvValidDic)
                {
                    var locInvInfo = item.Value;
                    Dictionary<string, LocSkuValid> locInvVaildDic = locInvInfo.LocSkuVaild;

                    if (tempInvs != null)
                    {
                        tempLocInvs = tempInvs.ContainsKey(item.Key) ? tempInvs[item.Key] : null;
                    }
                    if (builtLocIds.Contains(item.Key))
                    {
                        continue;
                    }

                    if (!locInvVaildDic.ContainsKey(attrKey))
                    {
                        locInvVaildDic.Add(attrKey, new LazyLocSkuValid(GrayBoxBuildLocInvSkuKeyLot) { IsGenerateVirualInv = true });
                    }
                    locInvInfo.InvOriginalQty = locInvVaildDic.Where(n => !n.Value.IsGenerateVirualInv).Sum(n => n.Value.InvQty);
                    locInvInfo.InvQty = locInvInfo.InvOriginalQty + qty;
                    locInvVaildDic[attrKey].InvQty += qty;

                    locInvInfo.UsedWeight = Sku.GROSS_WGT.GetValueOrDefault() * locInvInfo.InvOriginalQty;
                    locInvInfo.UsedVolume = Sku.VOLUME.GetValueOrDefault() * locInvInfo.InvOriginalQty;

                    if (putinDimension != null)
                    {
                        locInvInfo.UsedWeight += putinDimension.Weight;
                        locInvInfo.UsedVolume += putinDimension.Volume;
                    }
                    else
                    {
                        locInvInfo.UsedWeight += Sku.GROSS_WGT.GetValueOrDefault() * qty;
                        locInvInfo.UsedVolume += Sku.VOLUME.GetValueOrDefault() * qty;
                    }

                    locInvInfo.LOC_REP_UNCONFIRM_QTY = RepUnconfirmLocIds.Contains(item.Key) ? 1 : 0;
                }
            }

            /// <summary>
            /// Takes effect from the next Init: when true, cached entries are kept across batches
            /// and only locations not yet cached are queried.
            /// </summary>
            public void SetIsKeepLocInvData(bool isKeepLocInvData)
            {
                this.IsKeepLocInvData = isKeepLocInvData;
            }
        }
    }
}
