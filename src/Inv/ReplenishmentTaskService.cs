using Dapper;
using MySqlConnector;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.TMS7.Service.MsgNotify.CommonNotify;
using SCM.WMS7.DBAccess;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inv.InvMove;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.RulesEngine;
using SCM.WMS7.Service.WmsBasic;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Inv
{
    public partial class ReplenishmentTaskService : IReplenishmentTaskService
    {
        IWmsWorkContext _unity;
        CrudRepositoryBase _crud;
        UnitOfWork<scmwmsContext> _unitofWork;
        CacheOwnerInfo _ownerInfo;
        private bool IsRecordLpnInvs { get; set; }
        private HashSet<string> lpnIds { get; set; }
        public List<replenishment> Replenishments { get; set; }
        public List<string> ReplenishmentIds { get; private set; }

        /// <summary>
        /// 是否存在没目的地对应未确认的补货任务
        /// </summary>
        /// <param name="toLoc"></param>
        /// <returns></returns>
        public bool HasUnConfirmReplenishment(string toLoc)
        {
            if (Replenishments == null)
            {
                return false;
            }
            return Replenishments.Any(n => n.TO_LOC == toLoc);
        }

        /// <summary>
        /// 移位详情
        /// </summary>
        private List<inv_move_pick_detail> InvMovePicks { get; set; }

        public bool AllowLpnPartAvailable { get; set; }

        string _waveId;
        string _templateId;
        replenishment_template _template;
        public replenishment_template Template => _template;

        bool _isExcludeInv;
        List<string> _logInfo;
        public ReplenishmentTaskService(IWmsWorkContext unity)
        {
            _unity = unity;
            _user = UserSession.UserContext.GetLoginUser();
            InitUnity();
            _isMustOrderRep = true;
        }

        ReplenishmentTaskOptions _options;
        ReplenishmentPreviewOptions _previewOptions;
        bool _isMustOrderRep;
        DTO_LOGIN_USER_INFO _user;
        /// <summary>
        /// 私有属性，对象内部人员自用，使用注意
        /// </summary>
        /// <param name="options"></param>
        public void SetOptions(ReplenishmentTaskOptions options)
        {
            _options = options;
            if (options != null && !string.IsNullOrEmpty(options.WaveId))
            {
                _waveId = options.WaveId;
            }
            // A null options object turns off LPN recording. _waveId keeps its previous value
            // unless the options carry a non-empty wave id.
            IsRecordLpnInvs = options == null ? false : options.IsRecordLpnInvs;
        }

        public void SetOptions(ReplenishmentPreviewOptions options)
        {
            _previewOptions = options;
        }

        #region 预览补货
        /// <summary>
        /// 初始化.
        /// </summary>
        /// <param name="templateId"></param>
        public void Init(string templateId)
        {
            // The order matters: the template must be loaded before it is checked. Each check
            // throws a BusinessException. Together they require an active template, ORDER mode
            // while _isMustOrderRep is set, and fill mode "10".
            _templateId = templateId;
            Init(Get(_templateId));
            CheckTemplate();
            CheckReplenishmentMode();
            CheckReplenishmentFillMode();
        }
        /// <summary>
        /// This overload does no checks. isExcludeInv only replaces the current flag when a value
        /// is passed, but waveId always overwrites _waveId, even with null.
        /// </summary>
        public void Init(replenishment_template template, string waveId = null, bool? isExcludeInv = default)
        {
            _template = template;
            _waveId = waveId;
            if (isExcludeInv != null)
            {
                _isExcludeInv = isExcludeInv.Value;
            }
        }

        public IEnumerable<ReplenishmentPreViewRequestDTO> GenerateRepPreView(sku_replenishment skuRep, ReplenishmentPreViewRequest request)
        {
            CheckTemplate();
            // Previews are allowed for any mode, so this clears the ORDER-only rule the
            // constructor sets for Init.
            _isMustOrderRep = false;
            // A null or inactive rule yields an empty list instead of an exception. Callers must
            // treat empty as nothing to replenish.
            if (skuRep == null || skuRep.IS_ACTIVE != "Y")
            {
                return new List<ReplenishmentPreViewRequestDTO>(); //查出来就是已生效的SKU库存上下限规则，后续没必要在配置对象关联测试
            }

            decimal repQty = GetRepQty(skuRep, request, out bool isNeedRep);
            if (!isNeedRep)
            {
                //不需生成指定SKU的补货任务:① 当前可用库存、当前补货(未完结）已经满足了待补货量需求：在途+库存>=订单需求量；② 当前库存>缺货上限数
                return new List<ReplenishmentPreViewRequestDTO>();
            }
            return new List<ReplenishmentPreViewRequestDTO>()
            {
                new ReplenishmentPreViewRequestDTO()
                {
                    SkuRep = skuRep,
                    RepTaskQty = repQty,
                    ShippingOrderId = request?.ShippingOrderId,
                    LineId = request?.LineId,
                }
            };
        }

        private decimal GetRepQty(sku_replenishment skuRep, ReplenishmentPreViewRequest request, out bool isNeedRep)
        {
            QueryModel invQuery = new QueryModel();
            invQuery.Items.Add(new ConditionItem() { Field = "SKU_OWNER_ID", Value = skuRep.OWNER_ID });
            invQuery.Items.Add(new ConditionItem() { Field = "SKU_ID", Value = skuRep.SKU_ID });
            invQuery.Items.Add(new ConditionItem() { Field = "LOC", Value = skuRep.LOC });
            ReplenishmentInv replenishmentInv = SearchInvAvailableQty(invQuery).FirstOrDefault();
            ReplenishmentReplenishment unCompletedReplenishment = null;
            // Open replenishments are counted as incoming stock unless the preview options say to
            // ignore them. Ignoring them can raise the quantity when a task already covers the
            // location.
            if (!PreviewOptions.IsIgnoreUncompletedReplenishment)
            {
                QueryModel repQuery = new QueryModel();
                repQuery.Items.Add(new ConditionItem() { Field = "SKU_OWNER_ID", Value = skuRep.OWNER_ID });
                repQuery.Items.Add(new ConditionItem() { Field = "SKU_ID", Value = skuRep.SKU_ID });
                repQuery.Items.Add(new ConditionItem() { Field = "TO_LOC", Value = skuRep.LOC });
                unCompletedReplenishment = SearchReplenishmentUnCompletedQty(repQuery).FirstOrDefault();
            }
            return GetRepQty(skuRep, request, replenishmentInv, unCompletedReplenishment, out isNeedRep);
        }

        private decimal GetRepQty(sku_replenishment skuRep, ReplenishmentPreViewRequest request, ReplenishmentInv replenishmentInv, ReplenishmentReplenishment unCompletedReplenishment, out bool isNeedRep)
        {
            // Effective stock is available stock plus open replenishment quantity, minus what this
            // request already uses. Example: 40 available + 20 in open tasks - 15 used = 45. A
            // missing inventory row, open task or request counts as zero.
            decimal availableQty = (replenishmentInv?.AVAILABLE_QTY ?? 0) + (unCompletedReplenishment?.REP_TASK_QTY ?? 0) - (request?.AvailableUsedQty ?? 0);
            decimal orderQty = request?.OrderQty ?? 0;
            string mode = PreviewOptions.SpecifyMode ?? _template.REPLENISHMENT_MODE;
            decimal repQty = 0;
            // Shortage means stock left after this order is at or below the location minimum.
            // Example: available 30, order 25, minimum 10 gives 5 <= 10, so it is a shortage.
            bool isShortage = availableQty - orderQty <= (skuRep.LOC_MIN_QTY ?? 0);
            // Only "STD" and "ORDER" set a quantity. Any other mode, whether from the preview
            // options or the template, leaves repQty at 0.
            switch (mode)
            {
                case "STD":
                    // With "UpperLimit" the location is topped up to its maximum; any other
                    // trigger value tops it up to its minimum. Example: maximum 100, available 45
                    // gives 55. If available is already at or above the limit, the quantity is 0.
                    decimal limitQty = _template.STD_TRIGGER_CONDITION == "UpperLimit" ? (skuRep.LOC_MAX_QTY ?? 0) : (skuRep.LOC_MIN_QTY ?? 0);
                    repQty = availableQty < limitQty ? limitQty - availableQty : 0;
                    break;
                case "ORDER":
                    // This can be zero or negative when stock already covers the order. The check
                    // below treats that as no need.
                    repQty = orderQty - availableQty;
                    break;
            }
            isNeedRep = true;
            // A non-positive quantity normally means nothing to replenish. With fill mode "20", a
            // shortage still counts as needed at quantity 0, clamped so a negative never leaves
            // this method.
            if (repQty <= 0)
            {
                if (_template.REPLENISHMENT_FILL_MODE == "20" && isShortage)
                {
                    repQty = 0;
                }
                else
                {
                    isNeedRep = false;
                }
            }
            return repQty;
        }

        public List<ReplenishmentPreViewDTO> GeneratePre(List<ReplenishmentPreViewRequestDTO> repRequest, List<string> diffLotFields = null)
        {
            if (repRequest == null)
                return new List<ReplenishmentPreViewDTO>();
            //检查数据
            CheckSkuRep(repRequest);
            CheckQty(repRequest);
            // Line ids start at 1 and follow the request order. The counter is captured by the
            // lambda, so it only advances when ToList runs.
            int num = 1;
            // Requests that share the same StockupInv object get the same ASSIGN_INVS list
            // instance, keyed by whatever equality vinventory defines.
            Dictionary<vinventory, List<vinventory>> invMap = new Dictionary<vinventory, List<vinventory>>();
            return repRequest.Select(n =>
            {
                sku_replenishment skuRep = n.SkuRep;
                sku sku = _ownerInfo.GetSku(skuRep.OWNER_ID, skuRep.SKU_ID);
                string priority = n.Priority;
                if (string.IsNullOrEmpty(priority))
                {
                    // With no priority supplied, the line gets the middle task priority.
                    priority = DTO.Enum.TaskPriority.Middle;//---无法判断优先级，默认中
                }
                ReplenishmentPreViewDTO previewModel = new ReplenishmentPreViewDTO()
                {
                    WAVE_ID = _waveId,
                    OWNER_ID = skuRep.OWNER_ID,
                    SKU_OWNER_ID = skuRep.OWNER_ID,
                    SKU_ID = skuRep.SKU_ID,
                    SKU_NAME = sku.SKU_NAME,
                    PACK_ID = sku.PACK_ID,
                    SKU_REP_LINE_ID = skuRep.LINE_ID,
                    AVAILABLE_QTY = 0,//app端生成补货视图无法考虑LPN/Case等存在，但是补货详情能考虑，因此生成详情补货数也可能导致不能补货
                    LOC_MIN_QTY = skuRep.LOC_MIN_QTY,
                    LOC_MAX_QTY = skuRep.LOC_MAX_QTY,
                    LOC_PACK_LEVEL = string.IsNullOrEmpty(skuRep.UOM_ID) ? "1" : skuRep.UOM_ID,
                    REP_TASK_QTY = n.RepTaskQty,
                    LOC = skuRep.LOC,
                    FROM_LOC_USAGE = string.IsNullOrEmpty(skuRep.FROM_LOC_USAGE) ? "StorageLoc" : skuRep.FROM_LOC_USAGE,
                    TO_LOC_USAGE = string.IsNullOrEmpty(skuRep.TO_LOC_USAGE) ? "PieceLoc" : skuRep.TO_LOC_USAGE,//---以下不考虑
                    PRIPRITY = priority,
                    LINE_ID = num++,
                    SHIPPING_ORDER_ID = n.ShippingOrderId,
                    ORDER_LINE_ID = n.LineId.GetValueOrDefault(),
                    FROM_INV_KEY = n.Inv,
                    FROM_LOT = n.Lot,
                    TO_LOC_INVS = n.ToLocInvs,
                    TO_LOC_PLACEHOLDER = n.ToLocPlaceHolder,
                    STOCKUP_DIFFERENT_FIELD = diffLotFields == null ? null : diffLotFields.Plain(100, ","),
                    UDfSetting = n.UDFSetting
                };
                if (n.StockupInv != null)
                {
                    if (!invMap.ContainsKey(n.StockupInv))
                    {
                        invMap.Add(n.StockupInv, new List<vinventory> { n.StockupInv });
                    }
                    previewModel.ASSIGN_INVS = invMap[n.StockupInv];
                }
                return previewModel;
            }).ToList();
        }

        private ReplenishmentPreViewDTO GeneratePre(sku_replenishment skuRep)
        {
            sku sku = _ownerInfo.GetSku(skuRep.OWNER_ID, skuRep.SKU_ID);
            string priority = string.Empty;
            if (string.IsNullOrEmpty(priority))
            {
                priority = DTO.Enum.TaskPriority.Middle;//---无法判断优先级，默认中
            }
            return new ReplenishmentPreViewDTO()
            {
                WAVE_ID = _waveId,
                OWNER_ID = skuRep.OWNER_ID,
                SKU_OWNER_ID = skuRep.OWNER_ID,
                SKU_ID = skuRep.SKU_ID,
                SKU_NAME = sku.SKU_NAME,
                PACK_ID = sku.PACK_ID,
                SKU_REP_LINE_ID = skuRep.LINE_ID,
                AVAILABLE_QTY = 0,//app端生成补货视图无法考虑LPN/Case等存在，但是补货详情能考虑，因此生成详情补货数也可能导致不能补货
                LOC_MIN_QTY = skuRep.LOC_MIN_QTY,
                LOC_MAX_QTY = skuRep.LOC_MAX_QTY,
                LOC_PACK_LEVEL = string.IsNullOrEmpty(skuRep.UOM_ID) ? "1" : skuRep.UOM_ID,
                REP_TASK_QTY = 0,
                LOC = skuRep.LOC,
                FROM_LOC_USAGE = skuRep.FROM_LOC_USAGE,
                TO_LOC_USAGE = skuRep.TO_LOC_USAGE,//---以下不考虑
                PRIPRITY = priority,
            };
        }

#if CANNOT_COMPILE // nothing calls it; GenerateStdPre and GenerateOrderPre are written nowhere
        public List<ReplenishmentPreViewDTO> GeneratePreByTemplate()
        {
            // Change tracking is switched off for the rest of this unit of work. Entities changed
            // after this call are only saved if they are marked explicitly.
            _unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
            CheckTemplate();
            LogReplenishment();
            // Only STD and ORDER templates are accepted; any other mode throws. This method always
            // returns null, so callers get nothing back from it.
            if (_template.REPLENISHMENT_MODE == DTO.Enum.ReplenishmentMode.STD)
            {
                GenerateStdPre();
            }
            else if (_template.REPLENISHMENT_MODE == DTO.Enum.ReplenishmentMode.ORDER)
            {
                GenerateOrderPre();
            }
            else
            {
                throw new BusinessException(string.Format(C.R("Inv_000242"), C.R("REPLENISHMENT_TEMPLATE_ID"), _template.REPLENISHMENT_TEMPLATE_ID, C.R("REPLENISHMENT_MODE"), _template.REPLENISHMENT_MODE));
            }
            return null;
        }
#endif

        private void LogReplenishment()
        {
            _logInfo = new List<string>();
            replenishment_log log = new replenishment_log();
            // The transaction id is the timestamp to ten-thousandths of a second plus a random
            // two-digit suffix from 00 to 98. The identity uses the timestamp alone and reads the
            // clock again, so the two can differ.
            log.TRANSACTION_ID = DateTime.Now.ToString("yyyyMMddHHmmssffff") + (new Random()).Next(0, 99).ToString().PadLeft(2, '0');
            log.WH_ID = CommonMethod.GetWhGid(_unity);
            log.REPLENISHMENT_IDENTITY = DateTime.Now.ToString("yyyyMMddHHmmssffff");
            log.REP_EXECUTE_DATE = DateTime.Now;
            log.REPLENISHMENT_TEMPLATE_ID = _template.REPLENISHMENT_TEMPLATE_ID;
            log.REPLENISHMENT_TEMPLATE_NAME = _template.REPLENISHMENT_TEMPLATE_NAME;

            CommonMethod.InsertLog(_logInfo, C.R("Inv_000243"), true, _template.REPLENISHMENT_TEMPLATE_ID, _template.REPLENISHMENT_MODE, _template.REPLENISHMENT_EXECUTE_MODE);
            CommonMethod.InsertLog(_logInfo, C.R("Inv_000244"), false, _template.IS_DELETE_HISTORY_TASK);
            CommonMethod.InsertLog(_logInfo, C.R("Inv_000245"), false, _template.IS_ORDER_REP_DEFAULT);
            CommonMethod.InsertLog(_logInfo, C.R("Inv_000246"), true);
        }

        private void CheckQty(List<ReplenishmentPreViewRequestDTO> repRequest)
        {
            var errItem = repRequest.FirstOrDefault(n => n.RepTaskQty <= 0);
            if (errItem != null)
            {
                throw new BusinessException(string.Format(C.R("Inv_000247"), errItem.SkuRep.SKU_ID, errItem.SkuRep.LOC));
            }
        }

        private void CheckSkuRep(List<ReplenishmentPreViewRequestDTO> repRequest)
        {
            var errItem = repRequest.FirstOrDefault(n => n.SkuRep == null);
            if (errItem != null)
                throw new BusinessException(C.R("Inv_000248"));
        }

        public List<vinventory> InvMoveInvs { get; set; }

        /// <summary>
        /// 上架库存处理: turns the previews into replenishment tasks drawn from stock (InvInfoService.ReplenishmentDisposeInv under
        /// this service's template: stock excluded as Init's isExcludeInv says, invs - else InvMoveInvs - as the stock to draw on,
        /// part LPN stock per AllowLpnPartAvailable); the first failure is thrown.
        /// </summary>
        public void DisposeInv(List<ReplenishmentPreViewDTO> repPres, List<vinventory> invs = null)
        {
            if (repPres == null || !repPres.Any())
            {
                return;
            }
            var results = _unity.Resolve<InvInfoService>().ReplenishmentDisposeInv(repPres, _template, DateTime.Now.ToString("yyyyMMddHHmmssffff"), _logInfo ?? new List<string>(),
                new replenishment_log(), _unity, _unitofWork, _isExcludeInv, invs ?? InvMoveInvs, true, AllowLpnPartAvailable);
            var failed = results?.FirstOrDefault(n => n.IS_OK == "N");
            if (failed != null)
            {
                throw new BusinessException(failed.ERROR_MSG);
            }
        }

        /// <summary>
        /// 结存库存状态
        /// </summary>
        public string ExcessStockupStatus { get; set; }

        //获取补货对应的移位详情
        public List<inv_move_pick_detail> GetRepInvMovePicks(string moveId)
        {
            // Details are returned only when they belong to the requested move, judged by the
            // first entry's MOVE_ID. Otherwise the result is null, not an empty list.
            if (InvMovePicks == null || InvMovePicks.Count == 0
                || InvMovePicks.First().MOVE_ID != moveId)
            {
                return null; //无法生成补货时使用
            }
            return InvMovePicks;
        }
        #endregion

        #region 私有方法

        #region 检查
        void CheckTemplate()
        {
            // When the template is missing, the message names the template id if one was given,
            // and a generic error is used otherwise.
            if (_template == null)
            {
                if (!string.IsNullOrEmpty(_templateId))
                {
                    throw new BusinessException(C.R("RepTaskService_00002").FormatStr(_templateId));
                }
                throw new BusinessException(C.R("Inv_000249"));
            }
            if (_template.IS_ACTIVE != "Y")
            {
                throw new BusinessException(string.Format(C.R("Inv_000250"), _template.REPLENISHMENT_TEMPLATE_ID));
            }
        }

        private void CheckReplenishmentMode()
        {
            if (_isMustOrderRep && _template.REPLENISHMENT_MODE != "ORDER")
            {
                throw new BusinessException(C.R("Inv_000251"));
            }
        }
        
        private void CheckReplenishmentFillMode()
        {
            if (_template.REPLENISHMENT_FILL_MODE != "10")
            {
                throw new BusinessException(C.R("RepTaskService_00003"));
            }
        }

        #endregion
        public string RotationRuleId { get; set; }
        public ReplenishmentTaskOptions Options
        {
            get
            {
                // The default options are created once and cached, with IsUsedInvPack switched on.
                if (_options == null)
                {
                    _options = new ReplenishmentTaskOptions();
                    _options.IsUsedInvPack = true;
                }
                return _options;
            }
        }
        public ReplenishmentPreviewOptions PreviewOptions
        {
            get
            {
                if (_previewOptions == null)
                {
                    _previewOptions = new ReplenishmentPreviewOptions();
                }
                return _previewOptions;
            }
        }

        public InvMoveServiceNew InvMoveService { get; set; }
        #region 关联任务预处理

        //---关联分配业务
        /// <summary>
        /// 在途任务被取走后，更新补货条件库存可用库存数
        /// </summary>
        public void PickTriggerPreReplenishment(List<SkuLocVinventory> skuLocInvs)
        {
            // This does nothing unless there are loaded replenishments and pre-allocation is
            // enabled. A null skuLocInvs is only an error after both of those checks pass.
            if (Replenishments == null || Replenishments.Count == 0)
            {
                return;
            }
            if (!Options.IsPreAllocated)
            {
                return;
            }
            if (skuLocInvs == null)
            {
                throw new NotImplementedException($"PickTriggerPreReplenishment Get skuLocInvs");
            }
            //1.取出分配的补货任务的货品指定需求上下架
            string[] completedStatus = new string[] { ReplenishmentStatus.Conmplete.ToString(), ReplenishmentStatus.Closed.ToString() };
            var invCondition = Replenishments.Where(n => !completedStatus.Contains(n.REPLENISHMENT_STATUS_SC))
                .GroupBy(n => new { n.OWNER_ID, n.SKU_ID, n.TO_LOC });
            //2.判断是否存在不分配补货任务，存在判断是否生成（新解单）补货
            string[] processStatus = new string[] { ReplenishmentStatus.New.ToString(), ReplenishmentStatus.Assign.ToString(), ReplenishmentStatus.Get.ToString() };
            foreach (var g in invCondition)
            {
                /*
                  INV.AVAILABLE_QTY <= 0 OR INV.AVAILABLE_QTY <= LOC_MIN_QTY
                 合并计算LOC的箱数、数量上下限值
                  */
                if (g.Any(n => processStatus.Contains(n.REPLENISHMENT_STATUS_SC)))
                {
                    continue;
                }
                var rule = skuLocInvs.FirstOrDefault(n => n.OwnerId == g.Key.OWNER_ID && n.SkuId == g.Key.SKU_ID && n.LocId == g.Key.TO_LOC);
                if (rule != null)
                {
                    // When total available stock at the target is at or below the location
                    // minimum, only the first task in the group goes back to New. The change is
                    // made on the in-memory entity and is not saved here.
                    if (rule.Invs.Sum(n => n.AVAILABLE_QTY) <= rule.SkuRep.LOC_MIN_QTY)
                    {
                        g.First().REPLENISHMENT_STATUS_SC = ReplenishmentStatus.New.ToString();
                    }
                }
            }
        }

        replenishment_template Get(string templateId)
        {
            return _crud.GetByID<replenishment_template>(templateId);
        }
        #endregion

        public Dictionary<vinventory, List<vinventory>> ToStorageRepInvs(List<vinventory> vinventories, LotAttributeDTO trackingLot = null, string[] trackingLotFields = null)
        {
            if (vinventories == null || vinventories.Count == 0)
            {
                return new Dictionary<vinventory, List<vinventory>>();
            }
            Dictionary<vinventory, List<vinventory>> toLocRepInvs = new Dictionary<vinventory, List<vinventory>>();
            // Stock is grouped by LPN, location, pack and, when tracking fields are given, the lot
            // key. Each group becomes one summed entry that points to its source rows.
            var groupInvs = vinventories.GroupBy(n => new
            {
                n.LPN_ID,
                n.LOC,
                n.PACK_ID,
                LotKey = (trackingLotFields == null ? string.Empty : CommonMethod.GenerateUniqueKey(n, trackingLotFields))
            });
            Dictionary<string, string> lpnLinks = new Dictionary<string, string>();
            foreach (var g in groupInvs)
            {
                if (!string.IsNullOrEmpty(g.Key.LPN_ID.GetRealString()))
                {
                    //LPN 条码或者LPN名称可能是相同的，未知是否需要配置LPN唯一规则（LPN+LOC/CASE_ID+LOC）
                    //例如SKU存储类型为LPN才会推荐取LPN补货任务：相同名称LPN存在但包装属性不同（必须保证LPN仅存一个包装属性类型）
                    string lpnLink = CommonMethod.GenerateUniqueKey(g.Key.LPN_ID, g.Key.LOC);
                    // An LPN at one location must have a single pack. A second pack id for the
                    // same LPN and location throws.
                    if (lpnLinks.ContainsKey(lpnLink) && lpnLinks[lpnLink] != g.Key.PACK_ID)
                    {
                        throw new BusinessException(C.R("RepTaskService_00004").FormatStr(g.Key.LPN_ID));
                    }
                    lpnLinks[lpnLink] = g.Key.PACK_ID;
                }
                var firstItem = g.First();
                var newInv = new vinventory()
                {
                    OWNER_ID = firstItem.OWNER_ID,
                    SKU_ID = firstItem.SKU_ID,
                    SKU_NAME = firstItem.SKU_NAME,
                    SKU_NAME2 = firstItem.SKU_NAME2,
                    CASE_ID = firstItem.CASE_ID,
                    LOC = g.Key.LOC,
                    LPN_ID = g.Key.LPN_ID,
                    PACK_ID = g.Key.PACK_ID,
                    LOT = firstItem.LOT,
                    AVAILABLE_QTY = g.Sum(n => n.AVAILABLE_QTY),
                    INV_QTY = g.Sum(n => n.INV_QTY)
                };
                FillLot(firstItem, newInv, trackingLot, trackingLotFields);
                toLocRepInvs.Add(newInv, g.ToList());
            }
            return toLocRepInvs;
        }

        private static void FillLot(vinventory firstItem, vinventory newInv, LotAttributeDTO trackingLot, string[] trackingLotFields = null)
        {
            if (trackingLot != null)
            {
                if (trackingLotFields != null && trackingLotFields.Length > 0)
                {
                    DTO.AutoMapper.Extend(newInv, firstItem, string.Empty, false, null, trackingLotFields);
                    return;
                }
                DTO.AutoMapper.Extend(newInv, trackingLot, string.Empty, false, null);
                return;
            }
            /*
              1. 跟存在Sn1以及非Sn1库存：下架移位
              2. 只要一种lot：下架不移位
             指定该库存的Lot信息到最终补货库存
             */
            if (trackingLotFields == null)
            {
                trackingLotFields = typeof(LotAttributeDTO).GetProperties().Select(n => n.Name).ToArray();
            }
            DTO.AutoMapper.Extend(newInv, firstItem, string.Empty, false, null, trackingLotFields);
        }

        /// <summary>
        /// 是否按照Lpn生成补货
        /// </summary>
        /// <param name="skuRep"></param>
        /// <param name="repTemplate"></param>
        /// <returns></returns>
        public bool IsReplenishmentByLpn(sku_replenishment skuRep, replenishment_template repTemplate)
        {
            //允许补货类型为 LPN时，及存储类型为  LPN时，规定整LPN补货
            if (repTemplate.REPLENISHMENT_TYPE.ToUpper() == "LPN")
            {
                return true;
            }
            if (repTemplate.REPLENISHMENT_TYPE == "PACK" && skuRep.REPLENISHMEN_LEVEL.IsIn(DTO.Enum.SkuReplenishmenLevel.LpnBarcode.OrdinalCode(), DTO.Enum.SkuReplenishmenLevel.LpnName.OrdinalCode()))
            {
                return true;
            }
            return false;
        }

        public List<vinventory> GetInvs(sku_replenishment skuRep, List<vinventory> skuRepInvs)
        {
            var repTemplate = _template;
            // Only LPN stock that is fully available is offered, or LPNs already recorded earlier
            // while recording was on. That lets a partly used LPN be picked again for later lines.
            if (repTemplate.REPLENISHMENT_TYPE.ToUpper() == "LPN")
            {
                if (lpnIds == null)
                {
                    lpnIds = new HashSet<string>();
                }
                List<vinventory> invs = skuRepInvs.Where(n => !string.IsNullOrEmpty(n.LPN_ID.GetRealString()) &&
                (n.INV_QTY == n.AVAILABLE_QTY || lpnIds.Contains(n.LPN_ID))).ToList();
                if (IsRecordLpnInvs)
                {
                    foreach (var item in invs.Select(n => n.LPN_ID).ToList())
                    {
                        lpnIds.Add(item);
                    }
                }
                return invs;
            }
            #region 取消补货CASE
            else if (repTemplate.REPLENISHMENT_TYPE.ToUpper() == "CASE")
            {
                return skuRepInvs.Where(n => !string.IsNullOrEmpty(n.CASE_ID.GetRealString()) &&
                n.INV_QTY == n.AVAILABLE_QTY).ToList();
            }
            #endregion
            else if (repTemplate.REPLENISHMENT_TYPE == "PACK")
            {
                if (skuRep.REPLENISHMEN_LEVEL == DTO.Enum.SkuReplenishmenLevel.LpnBarcode.Ordinal().ToDigit())//只补整LPN一箱
                {
                    return skuRepInvs.Where(n => !string.IsNullOrEmpty(n.LPN_ID.GetRealString())
                    && IsWholeLpnQty(n)
                    && n.INV_QTY == n.AVAILABLE_QTY).ToList();
                }
                else if (skuRep.REPLENISHMEN_LEVEL == DTO.Enum.SkuReplenishmenLevel.LpnName.Ordinal().ToDigit())//优先补整LPN一箱
                {
                    return skuRepInvs.Where(n => !string.IsNullOrEmpty(n.LPN_ID.GetRealString()) &&
                    n.INV_QTY == n.AVAILABLE_QTY).ToList();
                }
            }
            //else 补货整箱（暂时没有支持到，代码支持也移除）
            return skuRepInvs;
        }

        /// <summary>
        /// Whether the stock row holds whole pallets: its quantity is a whole number of the
        /// pack's LPN (pallet) quantity, as the receiving side tests a whole LPN.
        /// </summary>
        private bool IsWholeLpnQty(vinventory inv)
        {
            var packService = _unity.Resolve<SCM.WMS7.Service.IService.ISkuPackService>();
            packService.Init(inv.PACK_ID);
            var lpnPackQty = packService.LpnPack?.PACK_QTY ?? 0;
            return lpnPackQty > 0 && inv.INV_QTY % lpnPackQty == 0;
        }

        public List<replenishment> Search(SearchParameters searchParameters)
        {
            return _crud.GetByPage<replenishment>(searchParameters).ToList();
        }
        public List<replenishment> GetByIds(List<string> ids)
        {
            return _crud.GetByQuery<replenishment>(a => ids.Contains(a.REPLENISHMENT_ID), true).ToList();
        }

        public void ReceiveReplenishmentTask(List<string> ids)
        {
            foreach (var rep in GetByIds(ids))
            {
                // A task is skipped only if it already has an assignee and is not New. An
                // unassigned task is claimed whatever its status. All claims are committed
                // together at the end.
                if (!string.IsNullOrEmpty(rep.ASSIGN_BY) && rep.REPLENISHMENT_STATUS_SC != ReplenishmentStatus.New.ToString())//必须没分配人
                {
                    continue;
                }
                rep.REPLENISHMENT_STATUS_SC = ReplenishmentStatus.Get.ToString();
                rep.ASSIGN_BY = _user.UserID;
                rep.ASSIGN_DATE = DateTime.Now;
                rep.UPDATED_BY = _user.UserID;
                rep.UPDATED_DATE = DateTime.Now;
                _crud.Update(rep);
            }
            _unitofWork.Commit();
        }
        #endregion
        private class ReplenishmentInv
        {
            public decimal? AVAILABLE_QTY { get; set; }
            public string LOC { get; set; }
        }

        private class ReplenishmentReplenishment
        {
            public decimal? REP_TASK_QTY { get; set; }
            public string LOC { get; set; }
        }

        /// <summary>
        /// 库位可用量: the available quantity (vinventory AVAILABLE_QTY) summed per location over the stock the query selects.
        /// </summary>
        private List<ReplenishmentInv> SearchInvAvailableQty(QueryModel query)
        {
            return _crud.GetQueryableByQuery<vinventory>().Where(query)
                .GroupBy(n => n.LOC)
                .Select(g => new ReplenishmentInv { LOC = g.Key, AVAILABLE_QTY = g.Sum(n => n.AVAILABLE_QTY) })
                .ToList();
        }

        /// <summary>
        /// 未完成补货量: the task quantity (REP_TASK_QTY) summed per target location over the replenishments the query selects
        /// that are not completed (not Conmplete/Closed, as PickTriggerPreReplenishment tells them apart).
        /// </summary>
        private List<ReplenishmentReplenishment> SearchReplenishmentUnCompletedQty(QueryModel query)
        {
            var completedStatus = new[] { ReplenishmentStatus.Conmplete.ToString(), ReplenishmentStatus.Closed.ToString() };
            return _crud.GetQueryableByQuery<replenishment>(n => !completedStatus.Contains(n.REPLENISHMENT_STATUS_SC)).Where(query)
                .GroupBy(n => n.TO_LOC)
                .Select(g => new ReplenishmentReplenishment { LOC = g.Key, REP_TASK_QTY = g.Sum(n => n.REP_TASK_QTY) })
                .ToList();
        }

        /// <summary>
        /// 初始化Unity的各种属性: 依赖都取自同一个工作上下文
        /// </summary>
        private void InitUnity()
        {
            _crud = _unity.Resolve<CrudRepositoryBase>();
            _unitofWork = _unity.Resolve<UnitOfWork<scmwmsContext>>();
            _ownerInfo = _unity.Resolve<CacheOwnerInfo>();
        }
    }
}
