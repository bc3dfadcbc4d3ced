/*
 * Drives a warehouse disassembly order through its life. Create validates the header, fills
 * defaults, and inserts the order with its status rows. CreateBomDetail then adds component lines,
 * either expanded from the SKU's bill of materials or taken from caller-supplied DTOs. Allocate,
 * Stockup, Pick, Close and the cancel steps pass the order id to processors from the flow factory
 * and write an operation log entry. Every read of the current order goes through relatedData, so
 * Init or Create must register an order id first. The BOM, BOM details and next line number are
 * cached per order until Init clears them.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.VAS.DisassemblyOrder.Processor;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.VAS.DisassemblyOrder
{
    public partial class DisassemblyOrderProcessService : IDisassemblyOrderProcessService, IDisassemblyStockupConfirmDataProvide
    {
        /// <summary>
        /// Stockup lines mapped to the quantity to add to PICKED_QTY in StockupConfirm; set by the
        /// dictionary overload of SetProcessData, which also fills stockupGuids from its keys.
        /// </summary>
        private Dictionary<production_stockup_detail, decimal> processData;

        IWmsWorkContext unity;
        IDisassemblyFlowProcessorFactory flowProcessorFactory;

        CrudRepositoryBase repo;
        UnitOfWorkWrap<scmwmsContext> unitOfWork;
        IDisassemblyOrderRelatedData relatedData;
        CacheOwnerInfo cacheOwnerInfo;
        CacheSysSetting cacheSysSetting;
        BaseService fillService;
        NextNumGenService genService;
        IOperationLogProcessor operationLogProcessor;

        /// <summary>
        /// GUIDs of the stockup lines that StockupConfirm and CancelStockupConfirm check and
        /// process; set by either of the first two SetProcessData overloads.
        /// </summary>
        private List<string> stockupGuids;

        /// <summary>
        /// Highest LINE_ID already used on the order; null means it has not been read yet and the
        /// getter must query it.
        /// </summary>
        private decimal? maxBomDetailLineId;
        private bom bom;
        /// <summary>
        /// Separate flag so a missing BOM (null) is also cached; testing bom for null alone would
        /// repeat the query on every access for SKUs without a BOM.
        /// </summary>
        private bool isGetBom;
        private List<bom_detail> bomDetails;

        /// <summary>
        /// Holds per-order cached state in its fields, so after one order is handled, Init must be
        /// called before working on another order with the same instance.
        /// </summary>
        public DisassemblyOrderProcessService(
            IWmsWorkContext unity,
            IOperationLogProcessor operationLogProcessor,
            IDisassemblyFlowProcessorFactory assemblyFlowProcessorFactory,
            CrudRepositoryBase repo,
            UnitOfWorkWrap<scmwmsContext> unitOfWork,
            CacheOwnerInfo cacheOwnerInfo,
            CacheSysSetting cacheSysSetting,
            BaseService baseService,
            IDisassemblyOrderRelatedData relatedData,
            NextNumGenService genService,
            CacheLocationData cacheLocation)
        {
            this.repo = repo;
            this.unitOfWork = unitOfWork;
            this.cacheOwnerInfo = cacheOwnerInfo;
            fillService = baseService;
            this.unity = unity;
            this.operationLogProcessor = operationLogProcessor;
            this.cacheSysSetting = cacheSysSetting;
            flowProcessorFactory = assemblyFlowProcessorFactory;
            this.cacheLocation = cacheLocation;

            this.relatedData = relatedData;
            this.genService = genService;
        }

        /// <summary>
        /// Not cached here; each access asks relatedData for the order currently registered by Init
        /// or Create.
        /// </summary>
        public disassembly_order Order
        {
            get
            {
                return relatedData.GetOrder();
            }
        }

        private bom Bom
        {
            get
            {
                // Loaded lazily from the current order's owner and SKU the first time it is read
                // after Reset.
                if (!isGetBom)
                {
                    bom = GetBom(Order.OWNER_ID, Order.SKU_ID);
                    isGetBom = true;
                }
                return bom;
            }
            // Create assigns this directly, because the getter reads Order, and no order is
            // registered at that point.
            set
            {
                bom = value;
                isGetBom = true;
            }
        }

        private List<bom_detail> BomDetails
        {
            get
            {
                // Loaded once per order from the BOM's id, so Bom must not be null here;
                // CheckBomDetailExist and BuildStandardBomDetail use this list.
                if (bomDetails == null)
                {
                    bomDetails = GetBomDetails();
                }
                return bomDetails;
            }
        }

        private decimal MaxBomDetailLineId
        {
            get
            {
                // The queried value is returned but not stored, so each read repeats the query
                // until the setter runs; ++MaxBomDetailLineId does the read and then stores the
                // result. With no lines, FirstOrDefault gives 0.
                if (maxBomDetailLineId == null)
                {
                    return repo.GetQueryableByQuery<disassembly_bom_detail>(s => s.DISASSEMBLY_ID == Order.DISASSEMBLY_ID)
                        .OrderByDescending(n => n.LINE_ID).Select(n => n.LINE_ID).FirstOrDefault();
                }
                return (decimal)maxBomDetailLineId;
            }
            set
            {
                maxBomDetailLineId = value;
            }
        }

        public void Init(string assemblyId)
        {
            // Register comes first so that the cleared caches reload from the newly registered
            // order, not the previous one.
            relatedData.Register(assemblyId);
            Reset();
            ResetDetail();
        }

        private void Reset()
        {
            bom = null;
            isGetBom = false;
        }

        private void ResetDetail()
        {
            bomDetails = null;
            maxBomDetailLineId = null;
        }

        private bom GetBom(string ownerId, string skuId)
        {
            return repo.Get<bom>(a =>
                a.SKU_ID == skuId
                && a.OWNER_ID == ownerId);
        }

        private List<bom_detail> GetBomDetails()
        {
            return repo.GetByQuery<bom_detail>(
                a => a.BOM_ID == Bom.BOM_ID);
        }

        public void CheckExist()
        {
            if (Order == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R("DISASSEMBLY_ID"), relatedData.OrderId));
            }
        }

        private void CheckBomExist(DisassemblyOrderEditDTO editDTO)
        {
            // Only Standard mode requires a BOM; in other modes the component lines come from
            // caller-supplied DTOs.
            if (!AssemblyOrderMode.Standard.Equals(editDTO.DISASSEMBLY_MODE))
            {
                return;
            }
            if (Bom == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]{2}[{3}]未维护组装件信息"), C.R("OWNER_ID"), editDTO.OWNER_ID, C.R("SKU_ID"), editDTO.SKU_ID));
            }
        }

        private void CheckBomDetailExist()
        {
            // Used only in Standard mode before expanding the BOM, so an order whose BOM has no
            // components cannot build detail lines.
            if (BomDetails.IsEmpty())
            {
                throw new BusinessException($"OWNER_ID[{Order.OWNER_ID}]SKU_ID[{Order.SKU_ID}]未维护组装子件信息");
            }
        }

        /// <summary>
        /// Runs before PreLoad and the cache lookups, so those never see empty owner, location or
        /// SKU ids; quantity must be strictly positive.
        /// </summary>
        private void CheckRequire(DisassemblyOrderEditDTO editDTO)
        {
            if (string.IsNullOrEmpty(editDTO.OWNER_ID))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空!"), C.R("OWNER_ID")));
            }
            if (string.IsNullOrEmpty(editDTO.DISASSEMBLY_MODE))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空!"), C.R("DISASSEMBLY_MODE")));
            }

            if (string.IsNullOrEmpty(editDTO.DISASSEMBLY_LOC))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空!"), C.R("DISASSEMBLY_LOC")));
            }

            if (string.IsNullOrEmpty(editDTO.DISASSEMBLY_PUTAWAY_LOC))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空!"), C.R("DISASSEMBLY_PUTAWAY_LOC")));
            }

            if (string.IsNullOrEmpty(editDTO.SKU_ID))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空!"), C.R("SKU_ID")));
            }
            if (editDTO.DISASSEMBLY_QTY <= 0)
            {
                throw new BusinessException(string.Format(C.R("{0}必须大于0!"), C.R("DISASSEMBLY_QTY")));
            }
        }

        private void CheckDetailRequire(DisassemblyBomDetailEditDTO editDTO)
        {
            if (editDTO.BOM_QTY <= 0)
            {
                throw new BusinessException(string.Format(C.R("{0}必须大于0!"), C.R("BOM_QTY")));
            }
            if (editDTO.DISASSEMBLY_BOM_QTY <= 0)
            {
                throw new BusinessException(string.Format(C.R("{0}必须大于0!"), C.R("DISASSEMBLY_BOM_QTY")));
            }
            if (string.IsNullOrEmpty(editDTO.SKU_ID))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空!"), C.R("SKU_ID")));
            }
        }

        private void CheckSkuExist(DisassemblyBomDetailEditDTO editDTO)
        {
            // Components are looked up under the order's SKU_OWNER_ID, not the detail's own owner;
            // an IS_ACTIVE of "N" rejects the SKU.
            var sku = cacheOwnerInfo.GetSku(Order.SKU_OWNER_ID, editDTO.SKU_ID, false);
            if (sku == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]{2}[{3}]货品不存在"), C.R("OWNER_ID"), Order.SKU_OWNER_ID, C.R("SKU_ID"), editDTO.SKU_ID));
            }
            if (sku.IS_ACTIVE == "N")
            {
                throw new BusinessException(sku.SKU_ID + C.R("VAS_000261"));
            }
        }

        private void CheckBomDetailExist(DisassemblyBomDetailEditDTO editDTO)
        {
            if (!AssemblyOrderMode.Standard.Equals(Order.DISASSEMBLY_MODE))
            {
                return;
            }
            // Checks that the component SKU appears among the BOM's components for the order's
            // owner; quantities are checked separately in CheckBomDetailQty.
            if (BomDetails.FirstOrDefault(f => (f.OWNER_ID == Order.OWNER_ID) && (f.COMPONENT_SKU_ID == editDTO.SKU_ID)) == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]{2}[{3}]子件货品不存在"), C.R("OWNER_ID"), Order.OWNER_ID, C.R("SKU_ID"), editDTO.SKU_ID));
            }
        }

        public void CheckBomDetailQty(DisassemblyBomDetailEditDTO editDTO)
        {
            // Expected component quantity is the per-unit BOM_QTY times the order's
            // DISASSEMBLY_QTY. With BOM_QTY 2 and DISASSEMBLY_QTY 5 this gives 10, and a
            // DISASSEMBLY_BOM_QTY of 8 does not match.
            decimal? _calBomDetailQty = editDTO.BOM_QTY * Order.DISASSEMBLY_QTY;
            decimal? _bomDetailQty = editDTO.DISASSEMBLY_BOM_QTY;

            if (_calBomDetailQty != _bomDetailQty)
            {
                // A mismatch always fails in Standard mode. In other modes it fails unless system
                // setting SYS-10097 is switched on, and then the entered quantity is accepted.
                if (AssemblyOrderMode.Standard.Equals(Order.DISASSEMBLY_MODE) || !cacheSysSetting.IsSettingSwitchOn("SYS-10097"))
                {
                    throw new Exception(C.R("VAS_000009"));
                }
            }
        }

        public void Create(DisassemblyOrderEditDTO editDTO)
        {
            // The steps run in order: required fields, cache preload, existence checks, BOM,
            // defaults, and only then the insert, so any failed check stops the order before
            // anything is inserted.
            CheckRequire(editDTO);
            // Registers the owner and both location ids with the caches before CheckLocExist,
            // CheckOwnerExist and CheckSkuExist look them up.
            PreLoad(editDTO);
            CheckLocExist(editDTO);
            CheckOwnerExist(editDTO);
            CheckSkuExist(editDTO);
            // Assigned through the Bom setter so the order's SKU BOM is cached; Order cannot
            // supply owner and SKU yet because the order id is not registered.
            Bom = GetBom(editDTO.OWNER_ID, editDTO.SKU_ID);
            CheckBomExist(editDTO);
            SetSetDefault(editDTO);
            var model = WmsAutoMapper.Mapper.Map<DisassemblyOrderEditDTO, disassembly_order>(editDTO, new disassembly_order());
            // The order id comes from the DISASSEMBLY_ORDER number sequence, not from the DTO.
            model.DISASSEMBLY_ID = genService.GenNextNumStr("DISASSEMBLY_ORDER");
            fillService.AutoFillModelData(model);
            // Must come before GenerateStatus, UpdateProcess and LogOperation, which read the new
            // order through the Order property.
            relatedData.Register(model.DISASSEMBLY_ID);
            unitOfWork.Insert(model);
            var statuses = GenerateStatus();
            unitOfWork.Insert(statuses);
            UpdateProcess(DisassemblyOrderStep.New);
            LogOperation(Operation.New);
            // A new order has no component lines, so numbering starts at 0 and the first
            // CreateBomDetail line gets LINE_ID 1 without querying.
            MaxBomDetailLineId = 0;
        }

        private void CheckSkuExist(DisassemblyOrderEditDTO editDTO)
        {
            // When no separate SKU owner is given, the order owner is used to look up the SKU;
            // CheckOwnerExist and PreLoad use the same fallback.
            var skuOwnerId = string.IsNullOrEmpty(editDTO.SKU_OWNER_ID) ? editDTO.OWNER_ID : editDTO.SKU_OWNER_ID;
            var sku = cacheOwnerInfo.GetSku(skuOwnerId, editDTO.SKU_ID, false);
            if (sku == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]{2}[{3}]货品不存在"), C.R("OWNER_ID"), skuOwnerId, C.R("SKU_ID"), editDTO.SKU_ID));
            }
            if (sku.IS_ACTIVE == "N")
            {
                throw new BusinessException(sku.SKU_ID + C.R("VAS_000261"));
            }
        }

        private void CheckOwnerExist(DisassemblyOrderEditDTO editDTO)
        {
            var skuOwnerId = string.IsNullOrEmpty(editDTO.SKU_OWNER_ID) ? editDTO.OWNER_ID : editDTO.SKU_OWNER_ID;
            var owner = cacheOwnerInfo.GetOwner(skuOwnerId, false);
            if (owner == null)
            {
                throw new BusinessException(string.Format(C.R("货主:[{0}]不存在或已删除"), skuOwnerId));
            }
        }

        private List<disassembly_status> GenerateStatus()
        {
            var result = new List<disassembly_status>();
            var code = new SysCodeSetting(SysCodeSetting.DISASSEMBLY_STATUS, unity);
            var codes = code.Details;
            // Status codes in this list get no status row; every other DISASSEMBLY_STATUS code
            // gets one row for the order.
            var invalidCode = new List<string>
            {
                "20",
                "40",
                "60",
                "80"
            };
            foreach (var item in codes)
            {
                if (!invalidCode.Contains(item.SYS_CODE))
                {
                    var status = new disassembly_status();
                    status.GUID = Guid.NewGuid().ToString("N");
                    status.SEQ_NO = Convert.ToDecimal(item.SEQ_NO);
                    // SYS_CODE is parsed as an int and SEQ_NO converted to decimal, so a
                    // non-numeric code throws here.
                    status.STATUS = int.Parse(item.SYS_CODE);
                    status.STATUS_NAME = item.SYS_CODE_DESCR_CH;
                    status.ORDER_ID = Order.DISASSEMBLY_ID;
                    status.WH_ID = Order.WH_ID;
                    fillService.AutoFillModelData(status);
                    result.Add(status);
                }
            }
            return result;
        }

        private void UpdateProcess(int step)
        {
            DTO_LOGIN_USER_INFO userInfo = UserContext.GetLoginUser();
            // Changes the status row that relatedData returns for this step in place, stamping the
            // current user and the same time as both begin and end; no insert or update call is
            // made here.
            var status = relatedData.GetStatus(step);
            status.EXECUTE_BY = userInfo.UserID;
            status.EXECUTE_B_DATE = DateTime.Now;
            status.EXECUTE_E_DATE = DateTime.Now;
        }

        private void SetSetDefault(DisassemblyOrderEditDTO editDTO)
        {
            // Warehouse and New status are always overwritten, whatever the caller sent.
            editDTO.WH_ID = CommonMethod.GetWhGid(unity);
            editDTO.DISASSEMBLY_STATUS = AssemblyOrderStatus.New.ToString();
            if (string.IsNullOrEmpty(editDTO.SKU_OWNER_ID))
            {
                // Unlike the checks above, an empty SKU owner is filled by converting the order
                // owner rather than copying it.
                editDTO.SKU_OWNER_ID = CommonMethod.ConvertSkuOwner(editDTO.OWNER_ID, unity);
            }
            if (string.IsNullOrEmpty(editDTO.SKU_NAME))
            {
                editDTO.SKU_NAME = cacheOwnerInfo.GetSku(editDTO.SKU_OWNER_ID, editDTO.SKU_ID, false).SKU_NAME;
            }
        }

        private void SetDetailDefault(DisassemblyBomDetailEditDTO editDTO)
        {
            // Order id and owner always come from the current order, overriding the DTO;
            // IS_MAIN_CONPONENT defaults to "N".
            editDTO.DISASSEMBLY_ID = Order.DISASSEMBLY_ID;
            editDTO.OWNER_ID = Order.OWNER_ID;
            if (string.IsNullOrEmpty(editDTO.IS_MAIN_CONPONENT))
            {
                editDTO.IS_MAIN_CONPONENT = "N";
            }
            if (string.IsNullOrEmpty(editDTO.SKU_NAME))
            {
                editDTO.SKU_NAME = cacheOwnerInfo.GetSku(Order.SKU_OWNER_ID, editDTO.SKU_ID, false).SKU_NAME;
            }
        }

        public void CreateBomDetail()
        {
            // All lines are built first, then each is validated and inserted in turn; a failing
            // line throws and stops the loop, and the operation log is written only after every
            // line succeeds.
            CheckExist();
            foreach (var dto in BuildDetails())
            {
                CreateBomDetail(dto);
            }
            LogOperation(Operation.NewDetail);
        }

        /// <summary>
        /// Checks one component line (quantities, SKU, BOM component, expected quantity), fills its
        /// defaults and adds it to the order as the next LINE_ID.
        /// </summary>
        private void CreateBomDetail(DisassemblyBomDetailEditDTO dto)
        {
            CheckDetailRequire(dto);
            CheckSkuExist(dto);
            CheckBomDetailExist(dto);
            CheckBomDetailQty(dto);
            SetDetailDefault(dto);
            var detail = WmsAutoMapper.Mapper.Map<DisassemblyBomDetailEditDTO, disassembly_bom_detail>(dto);
            // The prefix increment reads MaxBomDetailLineId and then stores the new value, so
            // consecutive lines get 1, 2, 3 and so on within one call.
            detail.LINE_ID = ++MaxBomDetailLineId;
            detail.WH_ID = Order.WH_ID;
            fillService.AutoFillModelData(detail);
            unitOfWork.Insert(detail);
        }

        private List<DisassemblyBomDetailEditDTO> BuildDetails()
        {
            // Standard mode ignores any DTOs given to SetProcessData and builds the lines from the
            // BOM; other modes use those DTOs, or an empty list when none were set.
            if (Order.DISASSEMBLY_MODE == AssemblyOrderMode.Standard)
            {
                CheckBomDetailExist();
                return BuildStandardBomDetail();
            }
            return detailDtos ?? new List<DisassemblyBomDetailEditDTO>();
        }

        /// <summary>
        /// Component lines supplied by the caller for non-Standard orders through the list overload
        /// of SetProcessData.
        /// </summary>
        private List<DisassemblyBomDetailEditDTO> detailDtos;

        private List<DisassemblyBomDetailEditDTO> BuildStandardBomDetail()
        {
            return BomDetails.Select(n =>
            {
                var dto = n.Map<bom_detail, DisassemblyBomDetailEditDTO>();
                dto.SKU_ID = n.COMPONENT_SKU_ID;
                dto.SKU_NAME = n.COMPONENT_SKU_NAME;
                // Scales each per-unit BOM quantity by the order quantity, so it always matches
                // the check in CheckBomDetailQty. For example, BOM_QTY 3 and DISASSEMBLY_QTY 4
                // give 12.
                dto.DISASSEMBLY_BOM_QTY = Order.DISASSEMBLY_QTY * n.BOM_QTY;
                return dto;
            }).ToList();
        }

        /// <summary>
        /// 拆卸分配: runs the allocation step on the candidates given to
        /// IDisassemblyAllocateDataProvide and returns the pick lines it created.
        /// </summary>
        public List<disassembly_pick_detail> Allocate()
        {
            CheckExist();
            flowProcessorFactory.CreateProcess(DisassemblyOrderStep.Allocated).Exceute(Order.DISASSEMBLY_ID);
            LogOperation(Operation.Allocation);
            // The pick lines are read from a result object resolved from the work context after
            // the allocation processor has run.
            return unity.Resolve<Processor.AllocateProcessor.DisassmblyProcessResult>().Picks;
        }

        public void Stockup()
        {
            CheckExist();

            flowProcessorFactory.CreateProcess(DisassemblyOrderStep.Stockup)
                .Exceute(Order.DISASSEMBLY_ID);
            LogOperation(Operation.Stockup);
        }

        public void CancelStockup()
        {
            CheckExist();

            flowProcessorFactory.CreateCancelProcess(DisassemblyOrderStep.Stockup)
                .Cancel(Order.DISASSEMBLY_ID);
            LogOperation(Operation.CancelStockup);
        }

        public void CancelPick()
        {
            CheckExist();

            flowProcessorFactory.CreateCancelProcess(DisassemblyOrderStep.Picked)
                .Cancel(Order.DISASSEMBLY_ID);
            LogOperation(Operation.CancelPicking);
        }

        public void StockupConfirm()
        {
            CheckExist();
            // The three checks run in order: empty selection, then missing lines, then lines that
            // are fully picked or already have pick details. Any one of them stops the confirm
            // before a quantity changes.
            CheckStockupEmpty(stockupGuids);
            CheckStockupExist(stockupGuids);
            CheckStockupCanPick(stockupGuids);

            // Without process data, every selected stockup line is confirmed in full. With process
            // data, only its keys are processed, each adding its own quantity.
            foreach (var item in processData.IsEmpty() ? relatedData.GetStockups(stockupGuids) : processData.Keys.ToList())
            {
                if (!processData.IsEmpty() && processData.ContainsKey(item))
                {
                    var processQty = processData[item];
                    // Adds to the existing picked quantity. With STOCKUP_QTY 10 and PICKED_QTY 4,
                    // adding 3 gives 7 and PartStockup; adding 6 gives 10 and Stockup.
                    item.PICKED_QTY += processQty;
                    item.STOCKUP_STATUS_SC = item.PICKED_QTY >= item.STOCKUP_QTY ? OrderStockupStatus.Stockup : OrderStockupStatus.PartStockup;
                }
                else
                {
                    item.PICKED_QTY = item.STOCKUP_QTY;
                    item.STOCKUP_STATUS_SC = OrderStockupStatus.Stockup;
                }
            }
            LogOperation(Operation.StockupConfirm);
        }

        public void CancelStockupConfirm()
        {
            CheckExist();
            CheckStockupEmpty(stockupGuids);
            CheckStockupExist(stockupGuids);

            // Resets every selected line to nothing picked and New status, whatever it held
            // before.
            foreach (var item in relatedData.GetStockups(stockupGuids))
            {
                item.PICKED_QTY = 0;
                item.STOCKUP_STATUS_SC = OrderStockupStatus.New;
            }
        }

        private void CheckStockupEmpty(List<string> stockupGuids)
        {
            if (stockupGuids.IsEmpty())
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]没有要处理的备货明细"), C.R("DISASSEMBLY_ID"), Order.DISASSEMBLY_ID));
            }
        }

        private void CheckStockupExist(List<string> stockupGuids)
        {
            var stockups = relatedData.GetStockups(stockupGuids);
            // Compares counts only. With 3 GUIDs and 2 lines found, the GUID with no matching line
            // is listed in the message.
            if (stockups.Count < stockupGuids.Count)
            {
                var invalids = stockupGuids.Except(stockups.Select(n => n.GUID)).ToArray();
                throw new BusinessException(string.Format(C.R("{0}[{1}]备货明细[{2}]不存在或已删除"), C.R("DISASSEMBLY_ID"), Order.DISASSEMBLY_ID, invalids.Plain()));
            }
        }

        private void CheckStockupCanPick(List<string> stockupGuids)
        {
            // A line counts as complete once PICKED_QTY reaches STOCKUP_QTY, so any complete line
            // rejects the whole selection.
            var completes = relatedData.GetStockups(stockupGuids)
                .Where(n => n.PICKED_QTY >= n.STOCKUP_QTY)
                .ToArray();
            if (completes.Length > 0)
            {
                var completesstr = completes.Select(n => n.GUID).ToArray();
                throw new BusinessException(string.Format(C.R("{0}[{1}]备货明细[{2}]已拣货完成"), C.R("DISASSEMBLY_ID"), Order.DISASSEMBLY_ID, completesstr.Plain()));
            }
            // Lines that already have pick details are also rejected, with each stockup GUID
            // listed once.
            var pickedDetails = relatedData.GetPickDetails()
                    .Where(w => stockupGuids.Contains(w.STOCKUP_GUID));
            if (pickedDetails.Any())
            {
                var pickedstr = pickedDetails.Select(s => s.STOCKUP_GUID)
                    .Distinct().ToList();
                throw new BusinessException(string.Format(C.R("{0}[{1}]备货明细[{2}]已生成拣货明细"), C.R("DISASSEMBLY_ID"), Order.DISASSEMBLY_ID, pickedstr.Plain()));
            }
        }

        public void Pick()
        {
            CheckExist();
            // The processor is created and the log entry written before Exceute runs, so a failure
            // in Exceute comes after the log call.
            var processor = flowProcessorFactory.CreateProcess(DisassemblyOrderStatus.Picked);
            LogOperation(Operation.Picking);
            processor.Exceute(Order.DISASSEMBLY_ID);
        }

        public void SetProcessData(List<string> stockupGuids)
        {
            this.stockupGuids = stockupGuids;
        }

        private void LogOperation(Operation operation)
        {
            operationLogProcessor.Log(new OperationInfo
            {
                BussnessId = Order.DISASSEMBLY_ID,
                OperationModule = OperationModule.DISASSEMBLY,
                Operation = operation
            });
        }

        public void SetProcessData(Dictionary<production_stockup_detail, decimal> processData)
        {
            this.processData = processData;
            // GUIDs are taken from the dictionary keys and de-duplicated, so the existence and
            // pick checks run against the same lines that will be updated.
            stockupGuids = processData.Select(s => s.Key.GUID).Distinct().ToList();
        }

        public void Close()
        {
            CheckExist();
            flowProcessorFactory.CreateProcess(DisassemblyOrderStep.Closed)
                .Exceute(Order.DISASSEMBLY_ID);
            LogOperation(Operation.Close);
        }

        public void SetProcessData(List<DisassemblyBomDetailEditDTO> detailDtos)
        {
            this.detailDtos = detailDtos;
        }

        private CacheLocationData cacheLocation;

        private void CheckLocExist(DisassemblyOrderEditDTO editDTO)
        {
            // Both locations are looked up before either is checked, so the message reports the
            // disassembly location first when both are missing.
            var disassemblyLoc = cacheLocation.GetLocation(editDTO.DISASSEMBLY_LOC);

            var disassemblyPutawayLoc = cacheLocation.GetLocation(editDTO.DISASSEMBLY_PUTAWAY_LOC);

            if (disassemblyLoc == null)
            {
                throw new BusinessException(string.Format(C.R("{0}:[{1}]不存在或已删除"), C.R("DISASSEMBLY_LOC"), editDTO.DISASSEMBLY_LOC));
            }
            if (disassemblyPutawayLoc == null)
            {
                throw new BusinessException(string.Format(C.R("{0}:[{1}]不存在或已删除"), C.R("DISASSEMBLY_PUTAWAY_LOC"), editDTO.DISASSEMBLY_PUTAWAY_LOC));
            }
        }

        private void PreLoad(DisassemblyOrderEditDTO editDTO)
        {
            // Same owner fallback as the SKU and owner checks, so the cache is loaded with the
            // owner that those checks read.
            var ownerId = string.IsNullOrEmpty(editDTO.SKU_OWNER_ID) ? editDTO.OWNER_ID : editDTO.SKU_OWNER_ID;
            cacheOwnerInfo.AddOwners(new[] { ownerId });
            cacheLocation.RegisterIds(new List<string> { editDTO.DISASSEMBLY_LOC, editDTO.DISASSEMBLY_PUTAWAY_LOC });
        }
    }
}
