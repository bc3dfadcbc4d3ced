/*
 * Creates value-added-service orders and their detail lines, then moves each order through
 * allocation, stock-up, picking, stock-up confirmation and closing. Public operations act on
 * whichever order relatedData holds. A caller first calls Init with an existing order id, or calls
 * Create, which registers the new id; every later operation reads Order through relatedData.
 * Detail creation and stock-up confirmation take their input from SetProcessData, which must be
 * called first with detail DTOs, stock-up GUIDs or per-line quantities. Validation runs first and
 * throws BusinessException; new rows are queued on unitOfWork, flow steps go to processors from
 * flowProcessorFactory, and most operations then write an operation log entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.Configration.DTO.Query;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.VAS.VasOrder.Processor;
using Quantum.Framework;

namespace SCM.WMS7.Service.VAS.VasOrder
{
    public class VasOrderProcessService : IVasOrderProcessService
    {
        /// <summary>
        /// Quantities to add to PICKED_QTY for each stock-up line, set through the dictionary
        /// overload of SetProcessData. When it is empty, StockupConfirm fills each selected line up
        /// to its full STOCKUP_QTY instead.
        /// </summary>
        private Dictionary<production_stockup_detail, decimal> processData;

        private IWmsWorkContext unity;

        private CrudRepositoryBase repo;

        private IVasOrderRelatedData relatedData;
        private IVasOrderFlowProcessorFactory flowProcessorFactory;
        private IOperationLogProcessor operationLogProcessor;

        /// <summary>
        /// GUIDs of the stock-up lines that StockupConfirm and CancelStockupConfirm act on. They
        /// are either set directly or derived from the keys of processData.
        /// </summary>
        private List<string> stockupGuids;

        private BaseService fillService;

        private NextNumGenService genService;

        private UnitOfWorkWrap<scmwmsContext> unitOfWork;

        private CacheOwnerInfo ownerInfo;

        private ISkuPackService skuPackService;

        /// <summary>
        /// Cached highest LINE_ID among the current order's details. Null means it has not been
        /// read yet; Init resets it so a newly registered order is not numbered from the previous
        /// order's lines.
        /// </summary>
        private int? maxDetailLineId;

        private CacheLocationData cacheLocation;

        /// <summary>
        /// Detail lines that CreateDetail inserts, set through the list overload of SetProcessData.
        /// </summary>
        private List<VasOrderDetailEditDTO> detailDtos;

        public VasOrderProcessService(IWmsWorkContext unity,
                                     IOperationLogProcessor operationLogProcessor,
                                     IVasOrderFlowProcessorFactory assemblyFlowProcessorFactory,
                                     IVasOrderRelatedData relatedData,
                                     BaseService fillService,
                                     NextNumGenService genService,
                                     UnitOfWorkWrap<scmwmsContext> unitOfWork,
                                     CacheOwnerInfo cacheOwnerInfo,
                                     ISkuPackService skuPackService,
                                     CrudRepositoryBase repo,
                                     CacheLocationData cacheLocation)
        {
            this.unity = unity;
            this.operationLogProcessor = operationLogProcessor;
            flowProcessorFactory = assemblyFlowProcessorFactory;
            this.relatedData = relatedData;
            this.fillService = fillService;
            this.genService = genService;
            this.unitOfWork = unitOfWork;
            ownerInfo = cacheOwnerInfo;
            this.cacheLocation = cacheLocation;
            this.skuPackService = skuPackService;
            this.repo = repo;
        }

        /// <summary>
        /// Read through relatedData on every access, so it always reflects the order id last
        /// registered by Init or Create.
        /// </summary>
        public vas_order Order => relatedData.GetOrder();

        private int MaxDetailLineId
        {
            get
            {
                if (!maxDetailLineId.HasValue)
                    return repo.GetQueryableByQuery<vas_order_detail>(s => s.VAS_ORDER_ID == Order.VAS_ORDER_ID, false)
                               .OrderByDescending(n => n.LINE_ID).Select(n => n.LINE_ID).FirstOrDefault();
                else
                    return maxDetailLineId.Value;
            }
            set
            {
                maxDetailLineId = value;
            }
        }

        /// <summary>
        /// Must run before any operation on an existing order. It also drops the cached line number
        /// so that number is reloaded for this order.
        /// </summary>
        public void Init(string vasOrderId)
        {
            relatedData.Register(vasOrderId);
            maxDetailLineId = null;
        }

        /// <summary>
        /// Guard called at the start of each public flow operation and of every detail insert. It
        /// throws when relatedData finds no order for the registered id.
        /// </summary>
        public void CheckExist()
        {
            if (Order == null)
            {
                throw new BusinessException(C.R("{0}[{1}]不存在或已删除").Fmt(C.R("DISASSEMBLY_ID"), relatedData.OrderId));
            }
        }

        /// <summary>
        /// Rejects a header that is missing the owner, the class type list or either location. It
        /// runs before anything is loaded or written.
        /// </summary>
        private void CheckRequire(VasOrderEditDTO editDTO)
        {
            if (string.IsNullOrEmpty(editDTO.OWNER_ID)) {
                throw new BusinessException(C.R("{0}不能为空!").Fmt(C.R("OWNER_ID")));
            }
            if (string.IsNullOrEmpty(editDTO.VAS_CLASS_TYPE)) {
                throw new BusinessException(C.R("{0}不能为空!").Fmt(C.R("VAS_CLASS_TYPE")));
            }
            if (string.IsNullOrEmpty(editDTO.VAS_LOC)) {
                throw new BusinessException(C.R("{0}不能为空!").Fmt(C.R("VAS_LOC")));
            }
            if (string.IsNullOrEmpty(editDTO.VAS_PUTAWAY_LOC)) {
                throw new BusinessException(C.R("{0}不能为空!").Fmt(C.R("VAS_PUTAWAY_LOC")));
            }
        }

        private void CheckDetailRequire(VasOrderDetailEditDTO editDTO)
        {
            if (string.IsNullOrEmpty(editDTO.SKU_ID))
                throw new BusinessException(C.R("{0}不能为空!").Fmt(C.R("SKU_ID")));
            // A missing quantity counts as 0 and is rejected, which lets UpdateOrder read
            // VAS_QTY.Value without a null check.
            if (editDTO.VAS_QTY.GetValueOrDefault() <= 0)
                throw new BusinessException(C.R("{0}必须大于0!").Fmt(C.R("VAS_QTY")));
        }

        private void CheckSkuExist(VasOrderDetailEditDTO editDTO)
        {
            // Looks the SKU up under the order's SKU owner, because CreateDetail calls this before
            // SetDetailDefault copies the owner onto the DTO. An inactive SKU, with IS_ACTIVE of
            // N, is rejected as well.
            sku sku = ownerInfo.GetSku(Order.SKU_OWNER_ID, editDTO.SKU_ID);
            if (sku == null) {
                throw new BusinessException(C.R("{0}[{1}]{2}[{3}]货品不存在").Fmt(C.R("OWNER_ID"), Order.SKU_OWNER_ID,
                    C.R("SKU_ID"), editDTO.SKU_ID));
            }
            if (sku.IS_ACTIVE == "N") {
                throw new BusinessException(sku.SKU_ID + C.R("VAS_000261"));
            }
        }

        private void CheckPackExist(VasOrderDetailEditDTO detailDTO)
        {
            // Loads the pack so that HasPack and GetPackByUom answer for this pack id. Each unit
            // given on the DTO must exist within that pack; empty units are left for SetPackInfo
            // to default.
            skuPackService.Init(detailDTO.PACK_ID);

            if (!skuPackService.HasPack)
            {
                throw new BusinessException(detailDTO.PACK_ID + "," + C.R("VAS_000253"));
            }

            if (!string.IsNullOrEmpty(detailDTO.EA_UOM_ID) && skuPackService.GetPackByUom(detailDTO.EA_UOM_ID) == null)
            {
                throw new BusinessException(C.R("{0}[{1}]{2}[{3}]不存在或已删除")
                    .Fmt(C.R("PACK_ID"), detailDTO.PACK_ID, C.R("UOM_ID"), detailDTO.EA_UOM_ID));
            }

            if (!string.IsNullOrEmpty(detailDTO.UOM_ID) && skuPackService.GetPackByUom(detailDTO.UOM_ID) == null)
            {
                throw new BusinessException(C.R("{0}[{1}]{2}[{3}]不存在或已删除")
                    .Fmt(C.R("PACK_ID"), detailDTO.PACK_ID, C.R("UOM_ID"), detailDTO.UOM_ID));
            }
        }

        /// <summary>
        /// Groups the selected classes by GROUP_ID and fails, listing every group that appears more
        /// than once. For example, classes in groups G1, G1 and G2 report G1. GenerateLotAttrType
        /// takes the first class type per group, so each group has to map to a single class.
        /// </summary>
        private void CheckClassGroupDuplicate(List<VasClassQueryDTO> vasClasses)
        {
            List<IGrouping<string, VasClassQueryDTO>> duplicates =
                vasClasses.GroupBy(p => p.GROUP_ID)
                          .Where(s => s.Count() > 1)
                          .ToList();

            if (duplicates.Count > 0)
            {
                throw new BusinessException(
                    C.R("VAS_000246")
                     .Fmt(string.Join(", ", duplicates.Select(p => p.Key).ToList())));
            }
        }

        /// <summary>
        /// Maps lot attribute field names to the order's class types. It takes each active,
        /// web-visible attribute of the SKU's lot template and matches the attribute's
        /// LOT_ATTR_VALUE against a class type's GROUP_ID. Each match is stored under the
        /// attribute's LOT_ATTR_FIELD.
        /// </summary>
        private Dictionary<string, vas_class_type> GenerateLotAttrType(VasOrderDetailEditDTO detailDTO)
        {
            var result = new Dictionary<string, vas_class_type>();
            string template = ownerInfo.GetSku(detailDTO.SKU_OWNER_ID, detailDTO.SKU_ID).LOT_TEMPLATE_ID;
            List<lot_template_detail> lotTemplates =
                ownerInfo.GetLotTemplateDetails(template)
                         .Where(n => n.IS_ACTIVE == "Y" && n.LOT_ATTR_WEB_VISIBLE == "Y")
                         .ToList();
            List<vas_class_type> classTypes = relatedData.GetClassType();

            foreach (lot_template_detail detail in lotTemplates)
            {
                // The double negative keeps only attribute types 40 and 50; all other types are
                // skipped.
                if (!detail.LOT_ATTR_TYPE.IsNotIn(new[] { "40", "50" }))
                {
                    vas_class_type value = classTypes.FirstOrDefault(p => p.GROUP_ID == detail.LOT_ATTR_VALUE);
                    if (value != null)
                    {
                        result.Add(detail.LOT_ATTR_FIELD, value);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Every class type on the order must be covered by some lot attribute from
        /// GenerateLotAttrType; otherwise the detail is rejected and the uncovered work names are
        /// listed. For example, a SKU whose template maps none of the order's class types fails
        /// here.
        /// </summary>
        private void CheckTypeInLotAttribute(Dictionary<string, vas_class_type> lotAttrTypes)
        {
            var groupIds = lotAttrTypes.Values.Select(p => p.GROUP_ID).ToList();
            var nomatchs = relatedData.GetClassType()
                                      .Where(n => !groupIds.Contains(n.GROUP_ID))
                                      .ToList();
            if (nomatchs.Count > 0)
            {
                throw new BusinessException(C.R("VAS_000264")
                                             .Fmt(string.Join(", ", nomatchs.Select(p => p.VAS_WORK_NAME).ToList())));
            }
        }

        /// <summary>
        /// Validation and preloading run before the insert. PreLoad registers the owner and both
        /// location ids in the caches that CheckLocExist and CheckOwnerExist then read.
        /// SetSetDefault fills the warehouse, status and SKU owner before the DTO is mapped to the
        /// entity.
        /// </summary>
        public void Create(VasOrderEditDTO editDTO)
        {
            CheckRequire(editDTO);
            PreLoad(editDTO);
            CheckLocExist(editDTO);
            CheckOwnerExist(editDTO);
            SetSetDefault(editDTO);

            vas_order order = WmsAutoMapper.Mapper.Map<VasOrderEditDTO, vas_order>(editDTO, new vas_order());
            // Both totals start at 0, and CreateDetail adds to TOTAL_VAS_QTY as lines are
            // inserted.
            order.VAS_ORDER_ID = genService.GenNextNumStr("VAS_ORDER");
            order.TOTAL_VAS_QTY = 0;
            order.TOTAL_VASED_QTY = 0;
            fillService.AutoFillModelData(order);

            // The new id is registered before GenerateStatus, UpdateProcess and GenerateVasType
            // run, since each of them reads Order or its status through relatedData.
            relatedData.Register(order.VAS_ORDER_ID);
            unitOfWork.Insert(order);

            var stauses = GenerateStatus();
            unitOfWork.Insert(stauses);

            UpdateProcess(DisassemblyOrderStep.New);

            var types = GenerateVasType();
            unitOfWork.Insert(types);
            LogOperation(Operation.New);
            // A new order has no details, so numbering starts at 1 without a query.
            MaxDetailLineId = 0;
        }

        /// <summary>
        /// Falls back to OWNER_ID when no SKU owner is given, the same rule CheckOwnerExist
        /// applies, so the owner that gets checked is the one that was loaded.
        /// </summary>
        private void PreLoad(VasOrderEditDTO editDTO)
        {
            string skuOwner = string.IsNullOrEmpty(editDTO.SKU_OWNER_ID) ? editDTO.OWNER_ID : editDTO.SKU_OWNER_ID;
            ownerInfo.AddOwners(new[] { skuOwner }, false);
            cacheLocation.RegisterIds(new List<string>() { editDTO.VAS_LOC, editDTO.VAS_PUTAWAY_LOC });
        }

        private void CheckOwnerExist(VasOrderEditDTO editDTO)
        {
            string skuOwner = string.IsNullOrEmpty(editDTO.SKU_OWNER_ID) ? editDTO.OWNER_ID : editDTO.SKU_OWNER_ID;
            if (ownerInfo.GetOwner(skuOwner) == null)
            {
                throw new BusinessException(C.R("货主:[{0}]不存在或已删除").Fmt(skuOwner));
            }
        }

        private void CheckLocExist(VasOrderEditDTO editDTO)
        {
            location vasLocation = cacheLocation.GetLocation(editDTO.VAS_LOC);
            location vasPutawayLocation = cacheLocation.GetLocation(editDTO.VAS_PUTAWAY_LOC);

            if (vasLocation == null)
                throw new BusinessException(C.R("{0}:[{1}]不存在或已删除").Fmt(C.R("VAS_LOC"), editDTO.VAS_LOC));

            if (vasPutawayLocation == null)
                throw new BusinessException(C.R("{0}:[{1}]不存在或已删除").Fmt(C.R("VAS_PUTAWAY_LOC"), editDTO.VAS_PUTAWAY_LOC));
        }

        /// <summary>
        /// Requires SetProcessData with detail DTOs first. Each DTO is validated, inserted and
        /// added to the order total one at a time, so a failing DTO stops the loop after the
        /// earlier ones have already been queued.
        /// </summary>
        public void CreateDetail()
        {
            CheckHasPrcessDetailData();

            foreach (VasOrderDetailEditDTO newDetail in detailDtos)
            {
                vas_order_detail detail = CreateDetail(newDetail);
                UpdateOrder(detail);
            }
            LogOperation(Operation.NewDetail);
        }

        /// <summary>
        /// The order of steps matters. The SKU check comes before SetDetailDefault, which reads the
        /// SKU's name and pack. Defaults come before CheckPackExist, so a pack taken from the SKU
        /// is validated too. Lot attribute mapping must succeed before the entity is built.
        /// </summary>
        private vas_order_detail CreateDetail(VasOrderDetailEditDTO detailDTO)
        {
            CheckExist();
            CheckStatusCanEdit();
            CheckDetailRequire(detailDTO);
            CheckSkuExist(detailDTO);
            SetDetailDefault(detailDTO);
            CheckPackExist(detailDTO);

            Dictionary<string, vas_class_type> lotAttrTypes = GenerateLotAttrType(detailDTO);

            CheckTypeInLotAttribute(lotAttrTypes);

            var detail = new vas_order_detail();
            WmsAutoMapper.Mapper.Map(detailDTO, detail);
            detail.VAS_ORDER_ID = Order.VAS_ORDER_ID;
            // Each new line takes the next number after the highest existing one; see
            // MaxDetailLineId.
            detail.LINE_ID = ++MaxDetailLineId;
            SetPackInfo(detail);
            SetLotAttrs(detail, lotAttrTypes);
            fillService.AutoFillModelData(detail);

            unitOfWork.Insert(detail);

            return detail;
        }

        /// <summary>
        /// Details can be added only while the order status is New.
        /// </summary>
        private void CheckStatusCanEdit()
        {
            if (Order.VAS_STATUS_SC != VasStatus.New)
                throw new BusinessException(C.R("VAS_000256"));
        }

        /// <summary>
        /// Empty units default to the unit of the pack's EA entry. PACK_QTY is taken from the pack
        /// entry for the line's unit; for example, a unit whose entry holds 12 gives PACK_QTY 12.
        /// </summary>
        private void SetPackInfo(vas_order_detail detail)
        {
            skuPackService.Init(detail.PACK_ID);

            if (string.IsNullOrEmpty(detail.EA_UOM_ID))
                detail.EA_UOM_ID = skuPackService.EAPack.UOM_ID;
            if (string.IsNullOrEmpty(detail.UOM_ID))
                detail.UOM_ID = skuPackService.EAPack.UOM_ID;
            detail.PACK_QTY = skuPackService.GetPackByUom(detail.UOM_ID).PACK_QTY;
        }

        /// <summary>
        /// Uses reflection to write each class type's FROM_LOT_ATTRIBUTE into the detail property
        /// whose name equals the template's lot attribute field. Field names with no matching
        /// property on vas_order_detail are skipped.
        /// </summary>
        private void SetLotAttrs(vas_order_detail detail, Dictionary<string, vas_class_type> lotAttrTypes)
        {
            foreach (KeyValuePair<string, vas_class_type> pair in lotAttrTypes)
            {
                string lotTemplateLotAttrField = pair.Key;
                vas_class_type classType = pair.Value;

                PropertyInfo prop = typeof(vas_order_detail).GetProperty(lotTemplateLotAttrField);

                if (prop != null)
                {
                    prop.SetValue(detail, classType.FROM_LOT_ATTRIBUTE);
                }
            }
        }

        /// <summary>
        /// Changes only TOTAL_VAS_QTY, on the Order entity returned by relatedData.
        /// </summary>
        private void UpdateOrder(vas_order_detail detail)
        {
            Order.TOTAL_VAS_QTY += detail.VAS_QTY.Value;
        }

        /// <summary>
        /// Builds one status row per VAS status system code, skipping codes 20, 40, 60 and 80. Each
        /// row copies the code's sequence, value and description and is tied to the current order
        /// and warehouse.
        /// </summary>
        private List<vas_status> GenerateStatus()
        {
            var result = new List<vas_status>();
            var codeSetting = new SysCodeSetting(SysCodeSetting.VAS_STATUS, unity);

            IEnumerable<sys_code_detail> codes = codeSetting.Details;
            var removeCodes = new List<string>() {
                                                     "20",
                                                     "40",
                                                     "60",
                                                     "80"
                                                 };

            foreach (sys_code_detail code in codes)
            {
                if (!removeCodes.Contains(code.SYS_CODE))
                {
                    var status = new vas_status();
                    status.GUID = Guid.NewGuid().ToString("N");
                    status.SEQ_NO = Convert.ToDecimal(code.SEQ_NO);
                    status.STATUS = code.SYS_CODE;
                    status.STATUS_NAME = code.SYS_CODE_DESCR_CH;
                    status.ORDER_ID = Order.VAS_ORDER_ID;
                    status.WH_ID = Order.WH_ID;
                    fillService.AutoFillModelData(status);
                    result.Add(status);
                }
            }
            return result;
        }

        /// <summary>
        /// Stamps the status row for the given step with the logged-in user, using the current time
        /// as both the start and the end.
        /// </summary>
        private void UpdateProcess(int step)
        {
            DTO_LOGIN_USER_INFO userInfo = UserContext.GetLoginUser();
            vas_status process = relatedData.GetStatus(step);
            process.EXECUTE_BY = userInfo.UserID;
            process.EXECUTE_B_DATE = DateTime.Now;
            process.EXECUTE_E_DATE = DateTime.Now;
        }

        /// <summary>
        /// VAS_CLASS_TYPE holds a comma-separated list of class ids, so "A,B" gives two ids. The
        /// matching active classes get SEQ_NO 1, 2 and so on, in the order the configuration
        /// service returns them.
        /// </summary>
        private List<vas_class_type> GenerateVasType()
        {
            var classIds = Order.VAS_CLASS_TYPE.Split(',').ToList();
            List<VasClassQueryDTO> vasTypes = GetVasClasses(classIds);

            CheckClassGroupDuplicate(vasTypes);

            int lineId = 1;
            var result = new List<vas_class_type>();

            foreach (VasClassQueryDTO vasType in vasTypes)
            {
                var classType = new vas_class_type();
                classType.VAS_ORDER_ID = Order.VAS_ORDER_ID;
                classType.SEQ_NO = lineId++;
                classType.GROUP_ID = vasType.GROUP_ID;
                classType.VAS_WORK_NAME = vasType.GROUP_NAME;
                classType.FROM_LOT_ATTRIBUTE = vasType.FROM_LOT_ATTRIBUTE;
                classType.FROM_LOT_ATTRIBUTE_NAME = vasType.FROM_LOT_ATTRIBUTE_NAME;
                classType.TO_LOT_ATTRIBUTE = vasType.TO_LOT_ATTRIBUTE;
                classType.TO_LOT_ATTRIBUTE_NAME = vasType.TO_LOT_ATTRIBUTE_NAME;
                fillService.AutoFillModelData(classType);
                result.Add(classType);
            }
            return result;
        }

        /// <summary>
        /// Asks the configuration service for active classes with the given ids, in a single page
        /// whose size equals the number of ids.
        /// </summary>
        public List<VasClassQueryDTO> GetVasClasses(List<string> vasClassIds)
        {
            SearchParameters searchParameters = new SearchParameters();
            searchParameters.PageInfo = new PageInfo()
                                        {
                                            CurrentPage = 1,
                                            PageSize = vasClassIds.Count
                                        };
            searchParameters.QueryModel.Items.Add(new ConditionItem()
                                                  {
                                                      Field = "IS_ACTIVE",
                                                      Method = QueryMethod.Equal,
                                                      Value = "Y"
                                                  });
            searchParameters.QueryModel.Items.Add(new ConditionItem()
                                                  {
                                                      Field = "VAS_CLASS_ID",
                                                      Method = QueryMethod.In,
                                                      Value = vasClassIds.ToArray()
                                                  });
            return SCMConfigrationClinet.GetInstance().GetVasClassList(searchParameters);
        }

        /// <summary>
        /// The warehouse comes from the work context, and the status is forced to New whatever the
        /// caller sent. A missing SKU owner is derived from OWNER_ID.
        /// </summary>
        private void SetSetDefault(VasOrderEditDTO editDTO)
        {
            editDTO.WH_ID = CommonMethod.GetWhGid(unity);
            editDTO.VAS_STATUS_SC = VasStatus.New;
            if (string.IsNullOrEmpty(editDTO.SKU_OWNER_ID))
            {
                editDTO.SKU_OWNER_ID = CommonMethod.ConvertSkuOwner(editDTO.OWNER_ID, unity);
            }
        }

        /// <summary>
        /// Overwrites the DTO's owners with the order's, and fills an empty SKU name or pack id
        /// from the SKU master.
        /// </summary>
        private void SetDetailDefault(VasOrderDetailEditDTO editDTO)
        {
            editDTO.SKU_OWNER_ID = Order.SKU_OWNER_ID;
            editDTO.OWNER_ID = Order.OWNER_ID;
            if (string.IsNullOrEmpty(editDTO.SKU_NAME))
            {
                editDTO.SKU_NAME = ownerInfo.GetSku(Order.SKU_OWNER_ID, editDTO.SKU_ID).SKU_NAME;
            }
            if (string.IsNullOrEmpty(editDTO.PACK_ID))
            {
                editDTO.PACK_ID = ownerInfo.GetSku(Order.SKU_OWNER_ID, editDTO.SKU_ID).PACK_ID;
            }
        }

        /// <summary>
        /// 加工分配: runs the allocation step on the candidates given to IVasOrderAllocateDataProvide
        /// and returns the pick lines it created.
        /// </summary>
        public List<vas_pick_detail> Allocate()
        {
            CheckExist();
            flowProcessorFactory.CreateProcess(VasOrderStep.Allocated).Exceute(Order.VAS_ORDER_ID);
            LogOperation(Operation.Allocation);
            // The pick lines are read from the VasOrderProcessResult resolved from the work
            // context after the allocate processor has run.
            return unity.Resolve<Processor.AllocateProcessor.VasOrderProcessResult>().Picks;
        }

        /// <summary>
        /// Each flow operation checks that the order exists, hands the order id to the processor
        /// built for its step, and then logs the operation.
        /// </summary>
        public void Stockup()
        {
            CheckExist();
            flowProcessorFactory.CreateProcess(VasOrderStep.Stockup).Exceute(Order.VAS_ORDER_ID);
            LogOperation(Operation.Stockup);
        }

        /// <summary>
        /// Undoes the stock-up step through the cancel processor that the factory builds for that
        /// step.
        /// </summary>
        public void CancelStockup()
        {
            CheckExist();
            flowProcessorFactory.CreateCancelProcess(VasOrderStep.Stockup).Cancel(Order.VAS_ORDER_ID);
            LogOperation(Operation.CancelStockup);
        }

        public void CancelPick()
        {
            CheckExist();
            flowProcessorFactory.CreateCancelProcess(VasOrderStep.Picked).Cancel(Order.VAS_ORDER_ID);
            LogOperation(Operation.CancelPicking);
        }

        /// <summary>
        /// Needs stock-up GUIDs from SetProcessData. Every GUID must exist, and no line may be
        /// fully picked or have a pick detail that is still unpicked.
        /// </summary>
        public void StockupConfirm()
        {
            CheckExist();
            CheckStockupEmpty(stockupGuids);
            CheckStockupExist(stockupGuids);
            CheckStockupCanPick(stockupGuids);

            // When quantities were given, the dictionary keys themselves are updated; otherwise
            // the lines are loaded by GUID.
            List<production_stockup_detail> stockupDetails =
                processData.IsEmpty() ? relatedData.GetStockups(stockupGuids) : processData.Keys.ToList();

            foreach (production_stockup_detail detail in stockupDetails)
            {
                // A partial confirmation adds the given quantity and marks the line fully stocked
                // up only once picked reaches the stock-up quantity. For example, with STOCKUP_QTY
                // 10 and PICKED_QTY 4, adding 3 gives 7 and PartStockup, while adding 6 gives 10
                // and Stockup.
                if (!processData.IsEmpty() && processData.ContainsKey(detail))
                {
                    decimal qty = processData[detail];
                    detail.PICKED_QTY += qty;
                    detail.STOCKUP_STATUS_SC = detail.PICKED_QTY >= detail.STOCKUP_QTY
                                                   ? OrderStockupStatus.Stockup
                                                   : OrderStockupStatus.PartStockup;
                }
                else
                {
                    // Without quantities, the whole stock-up amount counts as picked.
                    detail.PICKED_QTY = detail.STOCKUP_QTY;
                    detail.STOCKUP_STATUS_SC = OrderStockupStatus.Stockup;
                }
            }

            LogOperation(Operation.StockupConfirm);
        }

        /// <summary>
        /// Resets every selected line to nothing picked and status New. It checks only that the
        /// lines exist and writes no log entry.
        /// </summary>
        public void CancelStockupConfirm()
        {
            CheckExist();
            CheckStockupEmpty(stockupGuids);
            CheckStockupExist(stockupGuids);
            List<production_stockup_detail> stockupDetails = relatedData.GetStockups(stockupGuids);
            foreach (production_stockup_detail detail in stockupDetails)
            {
                detail.PICKED_QTY = 0;
                detail.STOCKUP_STATUS_SC = OrderStockupStatus.New;
            }
        }

        private void CheckStockupEmpty(List<string> stockupGuids)
        {
            if (stockupGuids.IsEmpty())
                throw new BusinessException(C.R("{0}[{1}]没有要处理的备货明细").Fmt(C.R("VAS_ORDER_ID"), Order.VAS_ORDER_ID));
        }

        private void CheckStockupExist(List<string> stockupGuids)
        {
            List<production_stockup_detail> stockupDetails = relatedData.GetStockups(stockupGuids);

            // Fewer loaded lines than requested GUIDs means some are missing, and Except lists the
            // GUIDs that did not load.
            if (stockupDetails.Count < stockupGuids.Count)
            {
                string[] nonexistents = stockupGuids.Except(stockupDetails.Select(n => n.GUID)).ToArray();
                throw new BusinessException(C.R("{0}[{1}]备货明细[{2}]不存在或已删除")
                    .Fmt(C.R("VAS_ORDER_ID"), Order.VAS_ORDER_ID, nonexistents.Plain()));
            }
        }

        private void CheckStockupCanPick(List<string> stockupGuids)
        {
            // Lines whose picked quantity has already reached the stock-up quantity cannot be
            // confirmed again.
            production_stockup_detail[] picked =
                relatedData.GetStockups(stockupGuids).Where(n => n.PICKED_QTY >= n.STOCKUP_QTY).ToArray();
            if (picked.Length != 0)
            {
                string[] pickedIds = picked.Select(n => n.GUID).ToArray();
                throw new BusinessException(C.R("{0}[{1}]备货明细[{2}]已拣货完成")
                    .Fmt(C.R("VAS_ORDER_ID"), Order.VAS_ORDER_ID, pickedIds.Plain()));
            }

            // Lines that already have a pick detail with nothing picked yet are rejected too, with
            // each GUID listed once.
            var hasPickDetails = relatedData.GetPickDetails().Where(w => stockupGuids.Contains(w.STOCKUP_GUID)
                                                                         && w.PICKED_QTY == 0);

            if (hasPickDetails.Any())
            {
                List<string> hasPickBol = hasPickDetails.Select(s => s.STOCKUP_GUID).Distinct().ToList();
                throw new BusinessException(C.R("{0}[{1}]备货明细[{2}]已生成拣货明细")
                    .Fmt(C.R("VAS_ORDER_ID"), Order.VAS_ORDER_ID, hasPickBol.Plain()));
            }
        }

        private void CheckHasPrcessDetailData()
        {
            if (detailDtos.IsEmpty())
                throw new BusinessException(C.R("{0}[{1}]没有要处理的明细数据").Fmt(C.R("VAS_ORDER_ID"), Order.VAS_ORDER_ID));
        }

        public void Pick()
        {
            CheckExist();
            IVasOrderFlowProcessor processor = flowProcessorFactory.CreateProcess(VasOrderStep.Picked);
            // Here the log entry is written before the pick processor runs.
            LogOperation(Operation.Picking);
            processor.Exceute(Order.VAS_ORDER_ID);
        }

        public void Close()
        {
            CheckExist();
            flowProcessorFactory.CreateProcess(VasOrderStep.Closed).Exceute(Order.VAS_ORDER_ID);
            LogOperation(Operation.Close);
        }

        public void SetProcessData(List<VasOrderDetailEditDTO> detailDtos)
        {
            this.detailDtos = detailDtos;
        }

        public void SetProcessData(List<string> stockupGuids)
        {
            this.stockupGuids = stockupGuids;
        }

        /// <summary>
        /// Stores the quantities and derives the distinct stock-up GUIDs from the keys, so the
        /// checks in StockupConfirm run on exactly these lines.
        /// </summary>
        public void SetProcessData(Dictionary<production_stockup_detail, decimal> processData)
        {
            this.processData = processData;
            stockupGuids = processData.Select(s => s.Key.GUID).Distinct().ToList();
        }

        /// <summary>
        /// Records the operation against the current order id under the VAS module.
        /// </summary>
        private void LogOperation(Operation operation)
        {
            operationLogProcessor.Log(new OperationInfo()
                                      {
                                          BussnessId = Order.VAS_ORDER_ID,
                                          OperationModule = OperationModule.VAS,
                                          Operation = operation
                                      });
        }
    }
}
