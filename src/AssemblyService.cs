/*
 * Serves assembly orders: the constructor resolves every collaborator from the work context, and
 * the order held in _assemblyOrder keys the lazy properties, each of which loads its related rows
 * once (BOM lines, details, pick and putaway lines, statuses, recipe lines, manufacture plan) and
 * then reuses them. Because every lazy property dereferences _assemblyOrder, it must hold an order
 * before any of them is read, and cached lists are not reloaded after later changes. The search
 * methods pass query models to the repository, the data context or the base data helper and map
 * entities to DTOs. The two ToGroupByFieldIds overloads merge query rows that share chosen field
 * values and sum their quantity columns.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.UserSession;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.DataStroage;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor.GenerateLot;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.VAS;

namespace SCM.WMS7.Service
{
    public partial class AssemblyService : BaseVasService, IAssemblyService, IHasGenerateLot
    {

        /// <summary>
        /// These collaborators are all resolved in InitUnity from the same work context passed to
        /// the constructor.
        /// </summary>
        UnitOfWorkWrap<scmwmsContext> _unitofWorkWrap;
        IWmsWorkContext _unity;
        WMSUnitOfWork _unitofWork;
        BaseService _baseService;
        BaseDataServiceEx _baseDataEx;
        WMSCrudRepository _repo;

        /// <summary>
        /// The order every lazy property below filters by; each list field after it stays null
        /// until its property is first read, after which the stored list is returned as is.
        /// </summary>
        assembly_order _assemblyOrder;
        List<assembly_bom_detail> _bomDetails;
        List<assembly_detail> _details;
        List<assembly_pick_detail> _pickDetails;
        List<assembly_putaway_detail> _putawayDetails;
        List<bom_detail> _bomDetailInfo;
        /// <summary>
        /// Captured once in InitUnity, so User keeps returning the login user of construction time.
        /// </summary>
        private DTO_LOGIN_USER_INFO _user;
        NextNumGenService _genService;
        InvCommonMethod _invcommonMethod;
        OutboundCommonMethod _outboundcommonMethod;
        CacheOwnerInfo _cacheOwnerInfo;

        public bool CanPartAssembly { get; set; }

        public DTO_LOGIN_USER_INFO User
        {
            get
            {
                return _user;
            }
        }

        decimal? maxLineId;
        public decimal MaxLineId
        {
            get
            {
                if (!this.maxLineId.HasValue)
                    this.maxLineId = this._repo.GetQueryableByQuery<assembly_bom_detail>(n => n.ASSEMBLY_ID == this._assemblyOrder.ASSEMBLY_ID).OrderByDescending(n => n.LINE_ID).Select(n => n.LINE_ID).FirstOrDefault();
                if (!this.maxLineId.HasValue)
                    this.maxLineId = 0;
                return this.maxLineId.Value;
            }
            set
            {
                if (!this.maxLineId.HasValue)
                    this.maxLineId = this.MaxLineId;
                this.maxLineId = value;
            }
        }

        /// <summary>
        /// Unlike User, this asks UserContext again on every access.
        /// </summary>
        public DTO_LOGIN_USER_INFO LoginUser
        {
            get
            {
                return UserContext.GetLoginUser();
            }
        }

        IGenerateLot _generateLot;
        IManufactureRequiredService _requirementService;
        IManufacturePlanService _planService;
        manufacture_plan _manufacturePlan;
        /// <summary>
        /// Set by IsUsedInheritBomDetailLot to the first BOM line marked for lot inheritance.
        /// </summary>
        assembly_bom_detail inheritLotBomDetail;
        WHConfigQueryDTO _wh = null;

        InvTransRecord _invTransRecord;
        List<lot_attribute> _inheritedLotList;
        /// <summary>
        /// Null means the owner setting has not been looked up yet.
        /// </summary>
        bool? _isCanModifyLotAttribute;
        bool _isPickAllShipped = false;
        bool _isCheckStatusLegal = false;
        List<assembly_status> _assemblyStatuss;
        LotAttributeEditDTO _lotAttributeDto;
        bool _isNoReceiving = false;
        IOperationLogProcessor _operationLogProcessor;
        IAssemblyOrderRelatedData relatedData;
        public bool IsCanAllocate;
        AssemblyPutawayDetailQueryDTO _putawayDto;
        List<assembly_detail> _assemblyDetails;
        List<assembly_order> _orders;
        Dictionary<assembly_detail, decimal> _processData;
        List<assembly_putaway_detail> _processPutawayDetails;
        List<assembly_putaway_detail> _existPutawayDetails;
        public assembly_order Order
        {
            get
            {
                return this._assemblyOrder;
            }
        }
        public List<assembly_bom_detail> BomDetails
        {
            get
            {
                // There is no empty-list fallback here, so if the repository gives null the field
                // stays null and the query runs again on the next read.
                if (this._bomDetails == null)
                {
                    this._bomDetails = this._repo.GetByQuery<assembly_bom_detail>(n => n.ASSEMBLY_ID == this._assemblyOrder.ASSEMBLY_ID, true);
                }
                return this._bomDetails;
            }
        }

        public List<assembly_detail> Details
        {
            get
            {
                if (this._details == null)
                {
                    // The fallback empty list is stored, so an order without details is queried
                    // only once and callers never get null.
                    this._details = this._repo.GetByQuery<assembly_detail>(n => n.ASSEMBLY_ID == this._assemblyOrder.ASSEMBLY_ID, true) ?? new List<assembly_detail>();
                }
                return this._details;
            }
        }
        public List<assembly_putaway_detail> PutawayDetails
        {
            get
            {
                if (this._putawayDetails == null)
                {
                    // Same pattern as Details: an empty result is stored as an empty list.
                    this._putawayDetails = this._repo.GetByQuery<assembly_putaway_detail>(n => n.ASSEMBLY_ID == this._assemblyOrder.ASSEMBLY_ID, true) ?? new List<assembly_putaway_detail>();
                }
                return this._putawayDetails;
            }
        }
        public List<assembly_pick_detail> PickDetails
        {
            get
            {
                if (this._pickDetails == null)
                {
                    // Like BomDetails, a null result is not stored, so it is queried again next
                    // time.
                    this._pickDetails =  _repo.GetByQuery<assembly_pick_detail>(n => n.ASSEMBLY_ID == this._assemblyOrder.ASSEMBLY_ID, true);
                }
                return this._pickDetails;
            }
        }

        public List<assembly_status> AssemblyStatusList
        {
            get
            {
                if (_assemblyStatuss == null)
                {
                    // Statuses are matched on their ORDER_ID column against the order's
                    // ASSEMBLY_ID.
                    _assemblyStatuss = _repo.GetByQuery<assembly_status>(n => n.ORDER_ID == this._assemblyOrder.ASSEMBLY_ID, true);
                }
                return this._assemblyStatuss;
            }
        }

        public List<bom_detail> BomDetailInfo
        {
            get
            {
                if (this._bomDetailInfo == null)
                {
                    // Recipe lines are chosen by the order's owner and SKU, not by the order, so
                    // every order with the same owner and SKU reads the same set.
                    this._bomDetailInfo = this._repo.GetByQuery<bom_detail>(s => s.OWNER_ID == this._assemblyOrder.OWNER_ID && s.SKU_ID == this._assemblyOrder.SKU_ID, true);
                }
                return this._bomDetailInfo;
            }
        }

        /// <summary>
        /// 当前订单关联的生产计划
        /// </summary>
        public manufacture_plan ManufacturePlan
        {
            get
            {
                // The lookup happens only when the order names a plan; with no plan id the
                // property returns null without querying, and a null lookup result is retried on
                // the next read.
                if (_manufacturePlan == null && !string.IsNullOrEmpty(_assemblyOrder.MANUFACTURE_PLAN_ID))
                {
                    _manufacturePlan = this._repo.GetByID<manufacture_plan>(this._assemblyOrder.MANUFACTURE_PLAN_ID);
                }

                return _manufacturePlan;
            }
        }


        /// <summary>
        /// 是否需要使用配方配置的继承批次。
        /// </summary>
        public bool IsUsedInheritBomDetailLot
        {
            get
            {
                if (inheritLotBomDetail == null)
                {
                    // Only Standard-mode orders look for an inheriting BOM line; any other mode
                    // always yields false.
                    if (Order.ASSEMBLY_MODE == AssemblyOrderMode.Standard)
                    {
                        // The first BOM line whose IS_INHERIT_LOT is "Y" is kept; when none
                        // matches the field stays null and the cached BomDetails list is scanned
                        // again on the next read.
                        inheritLotBomDetail = BomDetails.FirstOrDefault(n => n.IS_INHERIT_LOT == "Y");
                    }
                }
                return inheritLotBomDetail != null;
            }
        }

        /// <summary>
        /// 需要继承批次属性列表
        /// </summary>
        public List<lot_attribute> InheritedLotList
        {
            get
            {
                if (_inheritedLotList == null)
                {

                    // Loaded once; a null result would be fetched again on the next access.
                    _inheritedLotList = GetMultiInheritedLot();


                }
                return _inheritedLotList;
            }
        }

        public bool IsCanModifyLotAttribute
        {
            get
            {
                if (this._isCanModifyLotAttribute == null)
                {
                    // The owner's switch is read once and kept for the life of this service, so
                    // changes to the setting after the first read are not seen.
                    _isCanModifyLotAttribute = CacheSysSetting.IsSettingSwitchOn(this._unity, "SYS-10103", this._assemblyOrder.OWNER_ID);
                }
                return this._isCanModifyLotAttribute.Value;
            }
        }

        public void AutoFillModelData<T>(T oraModel)
        {
            // The shared fill runs first with warehouse-id control turned off, then the base class
            // fills; if both set the same property, the base class value is the one kept.
            CommonMethod.AutoFillModelData(oraModel, this._unity, wareHouseIdControl: false);
            base.AutoFillModelData(oraModel);
        }

        public AssemblyService(IWmsWorkContext unity)
            : base(unity)
        {
            // Must be assigned before InitUnity, which resolves every dependency from it.
            _unity = unity;
            this.InitUnity();
        }

        /// <summary>
        /// 初始化Unity的各种属性: the dependencies come from the service's work context, so they
        /// share its unit of work.
        /// </summary>
        private void InitUnity()
        {
            _unitofWorkWrap = _unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            _unitofWork = _unity.Resolve<WMSUnitOfWork>();
            _baseService = _unity.Resolve<BaseService>();
            _baseDataEx = _unity.Resolve<BaseDataServiceEx>();
            _repo = _unity.Resolve<WMSCrudRepository>();
            // Taken from UserContext at construction rather than resolved from the work context.
            _user = UserContext.GetLoginUser();
            _genService = _unity.Resolve<NextNumGenService>();
            _invcommonMethod = _unity.Resolve<InvCommonMethod>();
            _outboundcommonMethod = _unity.Resolve<OutboundCommonMethod>();
            _cacheOwnerInfo = _unity.Resolve<CacheOwnerInfo>();
            _operationLogProcessor = _unity.Resolve<IOperationLogProcessor>();
            _invTransRecord = _unity.Resolve<InvTransRecord>();
            relatedData = _unity.Resolve<IAssemblyOrderRelatedData>();
            _requirementService = _unity.Resolve<IManufactureRequiredService>();
            _planService = _unity.Resolve<IManufacturePlanService>();
        }

        public List<assembly_pick_detail> SearchPickDetails(QueryModel search)
        {
            // The dynamic-search Where extension turns the QueryModel into filters on the pick
            // detail rows.
            return _repo.GetQueryableByQuery<assembly_pick_detail>().Where(search).ToList();
        }

        public List<string> SearchIds(QueryModel search)
        {
            // Distinct applies to whole order rows before projecting, so an id can still repeat
            // only if the query yields duplicate rows for it.
            return _repo.GetQueryableByQuery<assembly_order>().Where<assembly_order>(search).Distinct().Select(n => n.ASSEMBLY_ID).ToList();
        }


        public List<assembly_pick_detail> GetAssemblyPickDetailQueryDto(string id)
        {
            // Looks up by the given id, independent of the current order held in _assemblyOrder.
            return _repo.GetByQuery<assembly_pick_detail>(a => a.ASSEMBLY_ID == id);

        }

        public List<AssemblyPickDetailQueryDTO> ToGroupByFieldIds(List<AssemblyPickDetailQueryDTO> data,List<string> groupFieldIds)
        {
            // With nothing to group, the input is returned unchanged, including a null list.
            if (data == null || data.Count == 0 || groupFieldIds == null || !groupFieldIds.Any())
            {
                return data;
            }

            var newData = new List<AssemblyPickDetailQueryDTO>();
            var dic = new Dictionary<string, List<AssemblyPickDetailQueryDTO>>();

            var paras = groupFieldIds.ToArray();
            foreach (var item in data)
            {
                // A probe DTO receives only the grouping fields, so its key depends on those
                // alone; grouping by SKU_ID, rows for SKU A with ALLOCATED_QTY 2 and 3 plus SKU B
                // with 5 give two result rows, A with 5 and B with 5.
                var pickDetail = new AssemblyPickDetailQueryDTO();
                pickDetail.Extend(item, includeFields: paras);
                string uniqueKey = pickDetail.GenerateUniqueKey();
                if (!dic.ContainsKey(uniqueKey))
                {
                    dic.Add(uniqueKey, new List<AssemblyPickDetailQueryDTO>());
                }
                dic[uniqueKey].Add(item);
            }

            foreach (var kpv in dic)
            {
                AssemblyPickDetailQueryDTO oriInfo = kpv.Value.First();
                // Non-summed fields come from the group's first row, mapped into a new DTO so the
                // input items keep their own quantities.
                var dto = WmsAutoMapper.Mapper.Map<AssemblyPickDetailQueryDTO, AssemblyPickDetailQueryDTO>(oriInfo);

                // The four quantity columns are totals over the group; all other fields reflect
                // only the first row.
                dto.ALLOCATED_QTY = kpv.Value.Sum(d => d.ALLOCATED_QTY);
                dto.PICKED_QTY = kpv.Value.Sum(d => d.PICKED_QTY);
                dto.ASSEMBLED_QTY = kpv.Value.Sum(d => d.ASSEMBLED_QTY);
                dto.HAVDOVER_QTY = kpv.Value.Sum(d => d.HAVDOVER_QTY);

                newData.Add(dto);
            }

            data = newData;

            return data;
        }


        public List<AssemblyPickDetailQueryDTO> GetAssemblyPickDetailByPramNoPage(SearchParameters seachParameters)
        {
            // AsNoTracking keeps the returned entities out of the unit of work's change tracking,
            // and the whole filtered set is loaded with no paging.
            var data = this._unitofWork.DataContext.assembly_pick_detail.AsNoTracking().Where(seachParameters.QueryModel).ToList();



            return WmsAutoMapper.Mapper.Map<List<SCM.WMS7.Model.Models.assembly_pick_detail>, List<SCM.WMS7.DTO.Query.AssemblyPickDetailQueryDTO>>(data);
        }


        public List<AssemblyDetailQueryDTO> ToGroupByFieldIds(List<AssemblyDetailQueryDTO> data, List<string> groupFieldIds)
        {
            if (data == null || data.Count == 0 || groupFieldIds == null || !groupFieldIds.Any())
            {
                return data;
            }

            var newData = new List<AssemblyDetailQueryDTO>();
            var dic = new Dictionary<string, List<AssemblyDetailQueryDTO>>();

            var paras = groupFieldIds.ToArray();
            foreach (var item in data)
            {
                // Same keying as the pick-detail overload: only the grouping fields are copied, so
                // rows agreeing on them merge.
                var pickDetail = new AssemblyDetailQueryDTO();
                pickDetail.Extend(item, includeFields: paras);
                string uniqueKey = pickDetail.GenerateUniqueKey();
                if (!dic.ContainsKey(uniqueKey))
                {
                    dic.Add(uniqueKey, new List<AssemblyDetailQueryDTO>());
                }
                dic[uniqueKey].Add(item);
            }

            foreach (var kpv in dic)
            {
                AssemblyDetailQueryDTO oriInfo = kpv.Value.First();
                // The first row of each group supplies every field except the two totals summed
                // below.
                var dto = WmsAutoMapper.Mapper.Map<AssemblyDetailQueryDTO, AssemblyDetailQueryDTO>(oriInfo);

                dto.ASSEMBLY_QTY = kpv.Value.Sum(d => d.ASSEMBLY_QTY);
                dto.PUTAWAY_QTY = kpv.Value.Sum(d => d.PUTAWAY_QTY);

                newData.Add(dto);
            }

            data = newData;

            return data;
        }


        public AssemblyOrderEditDTO GetAssemblyOrderEditDtpoById(string id)
        {
            // Returns the edit DTO for the order with the given id through the base data helper.
            return _baseDataEx.GetEditModel<SCM.WMS7.Model.Models.assembly_order, SCM.WMS7.DTO.Edit.AssemblyOrderEditDTO>(id);
        }

        /// <summary>
        /// This and the following query methods hand the search parameters to GetQueryModeList with
        /// their entity and DTO types, one pair per assembly table.
        /// </summary>
        public List<AssemblyOrderQueryDTO> SearchAssemblyOrder(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<assembly_order, AssemblyOrderQueryDTO>(seachParameters);
        }

        public List<AssemblyDetailQueryDTO> GetAssemblyDetailQueryDto(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<assembly_detail, AssemblyDetailQueryDTO>(seachParameters);
        }

        public List<AssemblyBomDetailQueryDTO> GetAssemblyBomDetailQueryDto(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<assembly_bom_detail, AssemblyBomDetailQueryDTO>(seachParameters);
        }

        public List<AssemblyPickDetailQueryDTO> GetAssemblyPickDetailQueryDto(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<assembly_pick_detail, AssemblyPickDetailQueryDTO>(seachParameters);
        }

        public List<AssemblyPutawayDetailQueryDTO> GetAssemblyPutawayDetailQueryDto(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<assembly_putaway_detail, AssemblyPutawayDetailQueryDTO>(seachParameters);
        }
    }

}
