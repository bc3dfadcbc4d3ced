/*
 * Creates assembly orders and drives them through their later steps. Create validates the header
 * DTO, builds the order entity and one status row for each code in the ASSEMBLY_STATUS code set
 * that is not filtered out, then passes both to the unit of work's Insert. Every other public
 * operation first needs a loaded order, either from Init (through the related-data provider) or
 * from Create, because CheckExist throws when it is null. The allocate, stockup, pick, assembly,
 * cancel and close steps hand the order ID to processors from the flow factory. Stockup
 * confirmation needs SetProcessData to be called first to supply the GUIDs, and optionally the
 * quantities, it works on.
 */
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.Message.Enums;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Search;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.CommonValidate;
using SCM.WMS7.Service.Common.DataStroage;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor.AssemblyProcessor;
using SCM.WMS7.Service.OperationLog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.AssemblyOrder
{
    public partial class AssemblyOrderProcessService : IAssemblyOrderProcessService, IHasAssemblyRelatedData, IAssemblyStockupConfirmDataProvide
    {
        /// <summary>
        /// Picked quantity to add for each stockup row, set by the dictionary overload of
        /// SetProcessData. When it is non-empty, StockupConfirm adds these amounts instead of
        /// marking rows as fully picked.
        /// </summary>
        private Dictionary<production_stockup_detail, decimal> processData;
        CrudRepositoryBase repo;
        UnitOfWorkWrap<scmwmsContext> unitOfWork;
        IAssemblyOrderRelatedData relatedData;
        CacheOwnerInfo cacheOwnerInfo;
        NextNumGenService genService;
        Quantum.FrameWorkCore.BaseClass.Service.BaseService fillService;
        IWmsWorkContext unity;
        IOperationLogProcessor operationLogProcessor;
        CacheSysSetting cacheSysSetting;
        /// <summary>
        /// Active BOM for an owner/SKU pair, cached by GetBom and reused while the pair matches.
        /// BomDetails reads its BOM_ID, so it must be loaded before BomDetails is first read.
        /// </summary>
        bom bom;
        /// <summary>
        /// Component lines of the cached BOM, loaded lazily by BomDetails and cleared by
        /// ResetDetail.
        /// </summary>
        List<bom_detail> bomDetails;
        IAssemblyFlowProcessorFactory flowProcessorFactory;
        List<assembly_status> status;
        List<assembly_bom_detail> assemblyBomDetails;
        CacheLocationData cacheLocation;
        /// <summary>
        /// The order being worked on, set by Init or by Create. Every operation after creation
        /// reads its ID, owner, mode and quantity.
        /// </summary>
        assembly_order order;
        public AssemblyOrderProcessService(CrudRepositoryBase repo,
            UnitOfWorkWrap<scmwmsContext> unitOfWork,
            CacheOwnerInfo cacheOwnerInfo,
            NextNumGenService genService,
            Quantum.FrameWorkCore.BaseClass.Service.BaseService baseService,
            IWmsWorkContext unity,
            IOperationLogProcessor operationLogProcessor,
            CacheSysSetting cacheSysSetting,
            IAssemblyFlowProcessorFactory assemblyFlowProcessorFactory,
            IAssemblyOrderRelatedData relatedData,
            CacheLocationData cacheLocation)
        {
            this.repo = repo;
            this.unitOfWork = unitOfWork;
            this.cacheOwnerInfo = cacheOwnerInfo;
            this.genService = genService;
            this.fillService = baseService;
            this.unity = unity;
            this.operationLogProcessor = operationLogProcessor;
            this.cacheSysSetting = cacheSysSetting;
            this.flowProcessorFactory = assemblyFlowProcessorFactory;
            this.relatedData = relatedData;
            this.cacheLocation = cacheLocation;
        }

        /// <summary>
        /// Read from the user session on each access. GenerateStatus uses it to stamp who executed
        /// the first status.
        /// </summary>
        DTO_LOGIN_USER_INFO LoginUser
        {
            get
            {
                return Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
            }
        }

        public assembly_order Order
        {
            get
            {
                return order;
            }
        }

        /// <summary>
        /// Register runs first so that GetOrder returns this order. ResetDetail drops line data
        /// cached for any order handled earlier by the same instance.
        /// </summary>
        public void Init(string assemblyId)
        {
            relatedData.Register(assemblyId);
            ResetDetail();
            order = relatedData.GetOrder();
        }

        /// <summary>
        /// 重置明细
        /// </summary>
        void ResetDetail()
        {
            assemblyBomDetails = null;
            maxBomDetailLineId = null;
            bomDetails = null;
        }

        /// <summary>
        /// 行最大值
        /// </summary>
        decimal MaxBomDetailLineId
        {
            get
            {
                if (!maxBomDetailLineId.HasValue)
                {
                    return (from n in repo.GetQueryableByQuery<assembly_bom_detail>(s => s.ASSEMBLY_ID == order.ASSEMBLY_ID)
                            orderby n.LINE_ID descending
                            select n.LINE_ID).FirstOrDefault();
                }
                return maxBomDetailLineId.Value;
            }
            set
            {
                maxBomDetailLineId = value;
            }
        }

        /// <summary>
        /// 组装子件明细
        /// </summary>
        List<bom_detail> BomDetails
        {
            get
            {
                // Loaded on first read from the BOM currently cached by GetBom.
                if (bomDetails == null)
                {
                    bomDetails = this.GetBomDetails();
                }
                return bomDetails;
            }
        }

        public List<assembly_status> Status
        {
            get
            {
                return this.status;
            }
        }

        public List<assembly_bom_detail> Details
        {
            get
            {
                return this.assemblyBomDetails;
            }
        }

        /// <summary>
        /// Swaps the provider only. The loaded order is not refreshed until Init runs again.
        /// </summary>
        public void SetRelatedData(IAssemblyOrderRelatedData relatedData)
        {
            this.relatedData = relatedData;
        }

        /// <summary>
        /// The order of steps matters. PreLoad fills the owner and location caches that the later
        /// checks read. GetBom must run before CheckBomExist. SetSetDefault can dereference the SKU
        /// only because CheckSkuExist already proved it exists. The order field is set before
        /// GenerateStatus and Operation because both read its ID.
        /// </summary>
        public void Create(AssemblyOrderEditDTO editDTO)
        {
            CheckExist(editDTO);
            PreLoad(editDTO);
            CheckRequire(editDTO);
            CheckOwnerExist(editDTO);
            CheckSkuExist(editDTO);
            GetBom(editDTO.OWNER_ID, editDTO.SKU_ID);
            CheckBomExist(editDTO);
            CheckLocExist(editDTO);
            SetSetDefault(editDTO);
            var model = WmsAutoMapper.Mapper.Map<AssemblyOrderEditDTO, assembly_order>(editDTO, new assembly_order());
            // The generated number replaces any ID the mapper copied from the DTO.
            model.ASSEMBLY_ID = this.genService.GenNextNumStr("ASSEMBLY_ORDER", null);
            fillService.AutoFillModelData(model);
            this.order = model;
            var statusModels = GenerateStatus();
            this.status = statusModels;
            this.Operation(SCM.WMS7.Service.OperationLog.Operation.New);
            unitOfWork.Insert(statusModels);
            unitOfWork.Insert(model);
        }



        void CheckSkuExist(AssemblyOrderEditDTO editDTO)
        {
            // The SKU owner is SKU_OWNER_ID when given, otherwise OWNER_ID. CheckOwnerExist,
            // PreLoad and SetSetDefault use the same fallback, so all of them look at the same
            // owner.
            var ownerId = string.IsNullOrEmpty(editDTO.SKU_OWNER_ID) ? editDTO.OWNER_ID : editDTO.SKU_OWNER_ID;
            var skumodel = cacheOwnerInfo.GetSku(ownerId, editDTO.SKU_ID);
            if (skumodel == null)
            {
                throw new BusinessException("OWNER_ID:" + ownerId + ",SKU_ID:" + editDTO.SKU_ID + "货品不存在");
            }
            // Only an IS_ACTIVE value of exactly "N" is rejected; any other value passes.
            if (skumodel.IS_ACTIVE == "N")
            {
                throw new BusinessException(skumodel.SKU_ID + C.R("VAS_000261"));
            }
        }



        /// <summary>
        /// Validates the SKU owner chosen by the fallback, which is not necessarily OWNER_ID.
        /// </summary>
        void CheckOwnerExist(AssemblyOrderEditDTO editDTO)
        {
            var ownerId = string.IsNullOrEmpty(editDTO.SKU_OWNER_ID) ? editDTO.OWNER_ID : editDTO.SKU_OWNER_ID;
            var owner = cacheOwnerInfo.GetOwner(ownerId);
            if (owner == null)
            {
                throw new BusinessException(string.Format(C.R("货主:[{0}]不存在或已删除"),ownerId));
            }
        }

        /// <summary>
        /// ResetDetail forces line numbering and BOM lines to be reloaded for this batch. In
        /// standard mode BuildDetails replaces the caller's list. PrepareData then loads the
        /// setting and SKUs that the per-line checks read.
        /// </summary>
        public void CreateBomDetails(List<AssemblyBomDetailEditDTO> editDTOs)
        {
            ResetDetail();
            CheckExist();
            editDTOs = BuildDetails(editDTOs);
            PrepareData(editDTOs);
            foreach (var a in editDTOs)
            {
                CreateBomDetail(a);
            }
        }

        /// <summary>
        /// Adds one component line to the order: checked (given, required fields, SKU, BOM component, quantity), defaulted,
        /// numbered after the order's last line and queued for insert.
        /// </summary>
        public void CreateBomDetail(AssemblyBomDetailEditDTO editDTO)
        {
            CheckExist();
            CheckDetailExist(editDTO);
            CheckDetailRequire(editDTO);
            CheckSkuExist(editDTO);
            SetDetailDefault(editDTO);
            CheckBomDetailExist(editDTO);
            CheckBomDetailQty(editDTO);
            // Stores the incremented value, so each following line in the batch gets the next
            // number without another query.
            MaxBomDetailLineId = MaxBomDetailLineId + 1;
            editDTO.LINE_ID = MaxBomDetailLineId;
            var model = WmsAutoMapper.Mapper.Map<AssemblyBomDetailEditDTO, assembly_bom_detail>(editDTO, new assembly_bom_detail());
            fillService.AutoFillModelData(model);
            unitOfWork.Insert(model);
        }

        /// <summary>Allocates the order with the pick rows set on the allocation step (IAssemblyAllocateDataProvide) and returns the pick details it made.</summary>
        public List<assembly_pick_detail> Allocate()
        {
            CheckExist();
            var process = this.flowProcessorFactory.CreateProcess(AssemblyOrderStep.Allocated);
            process.Exceute(order.ASSEMBLY_ID);
            // Picks are returned only when the processor is an AllocateProcessor. Any other
            // processor yields an empty list, so callers never get null.
            return (process as SCM.WMS7.Service.Common.Processor.AssemblyProcessor.AllocateProcessor)?.Picks ?? new List<assembly_pick_detail>();
        }

        List<AssemblyBomDetailEditDTO> BuildDetails(List<AssemblyBomDetailEditDTO> editDTOs)
        {
            // Standard mode ignores the caller's lines and builds them from the BOM, failing if
            // there is no active BOM or it has no components. Any other mode keeps the given
            // lines.
            if (order.ASSEMBLY_MODE == AssemblyOrderMode.Standard)
            {
                GetBom(order.OWNER_ID, order.SKU_ID);
                CheckBomExist();
                CheckBomDetailExist();
                return BuildStandardBomDetail();
            }
            return editDTOs;
        }

        public void Stockup()
        {
            CheckExist();
            var process = this.flowProcessorFactory.CreateProcess(AssemblyOrderStep.Stockup);
            process.Exceute(this.Order.ASSEMBLY_ID);
        }

        public void CancelStockup()
        {
            CheckExist();
            var processor = this.flowProcessorFactory.CreateCancelProcess(AssemblyOrderStep.Stockup);
            processor.Cancel(order.ASSEMBLY_ID);
        }

        /// <summary>
        /// Requires SetProcessData first. The checks reject an empty GUID list, unknown GUIDs, rows
        /// already picked in full, and rows that have pick details with nothing picked. Changes are
        /// made on the loaded entities; nothing is passed to the unit of work here.
        /// </summary>
        public void StockupConfirm()
        {
            CheckExist();
            CheckStockupEmpty(stockupGuids);
            CheckStockupExist(stockupGuids);
            CheckStockupCanPick(stockupGuids);
            // Without process data the rows come from the GUID list. With it, the dictionary keys
            // are the rows.
            var datas = StringHelper.IsEmpty(processData) ?
                        relatedData.GetStockups(stockupGuids) : processData.Keys.ToList();
            foreach (var d in datas)
            {
                if (!StringHelper.IsEmpty(processData) && processData.ContainsKey(d))
                {
                    var pickedQty = processData[d];
                    d.PICKED_QTY += pickedQty;
                    // Example: STOCKUP_QTY 10 with PICKED_QTY 4. Adding 3 gives 7, which is
                    // PartStockup. Adding 6 instead gives 10, which reaches the quantity and is
                    // Stockup.
                    d.STOCKUP_STATUS_SC = d.PICKED_QTY >= d.STOCKUP_QTY ? OrderStockupStatus.Stockup : OrderStockupStatus.PartStockup;
                }
                else
                {
                    // Without a quantity for the row, it is treated as picked in full.
                    d.PICKED_QTY = d.STOCKUP_QTY;
                    d.STOCKUP_STATUS_SC = OrderStockupStatus.Stockup;
                }
            }
        }

        /// <summary>
        /// Unlike StockupConfirm this has no can-pick check. Every listed row goes back to zero
        /// picked and status New.
        /// </summary>
        public void CancelStockupConfirm()
        {
            CheckExist();
            CheckStockupEmpty(stockupGuids);
            CheckStockupExist(stockupGuids);
            var datas = relatedData.GetStockups(stockupGuids);
            foreach (var d in datas)
            {
                d.PICKED_QTY = 0;
                d.STOCKUP_STATUS_SC = OrderStockupStatus.New;
            }
        }

        void CheckStockupEmpty(List<string> stockupGuids)
        {
            if (StringHelper.IsEmpty(stockupGuids))
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]没有要处理的备货明细"),
                    C.R("ASSEMBLY_ID"),order.ASSEMBLY_ID));
            }
        }

        void CheckStockupExist(List<string> stockupGuids)
        {
            var stockups = this.relatedData.GetStockups(stockupGuids);
            // Fewer rows than requested GUIDs means some were not found, and Except lists the
            // GUIDs that are absent from the result.
            if (stockups.Count < stockupGuids.Count)
            {
                var exceptGuids = stockupGuids.Except(stockups.Select(n => n.GUID)).ToArray();
                throw new BusinessException(
                    string.Format(C.R(
                    "{0}[{1}]备货明细[{2}]不存在或已删除")
                    , C.R("ASSEMBLY_ID"), this.Order.ASSEMBLY_ID
                    , IListExtensions.Plain(exceptGuids)));
            }

        }

        void CheckStockupCanPick(List<string> stockupGuids)
        {
            // A row whose picked quantity has reached its stockup quantity cannot be confirmed
            // again.
            var datas = this.relatedData.GetStockups(stockupGuids).Where(n => n.PICKED_QTY >= n.STOCKUP_QTY).ToArray();
            if (datas.Length>0)
            {
                var guids = datas.Select(n => n.GUID).ToArray();
                throw new BusinessException(string.Format(C.R("{0}[{1}]备货明细[{2}]已拣货完成"),
                C.R("ASSEMBLY_ID"), order.ASSEMBLY_ID, IListExtensions.Plain(guids)));

            }

            // A stockup row that already has a pick detail with zero picked quantity is rejected;
            // pick details with some picked quantity do not block it.
            var pickDetails = this.relatedData.GetPickDetails().Where(w => stockupGuids.Contains(w.STOCKUP_GUID) && w.PICKED_QTY == 0);
            if (pickDetails.Any())
            {
                var guids = pickDetails.Select(s => s.STOCKUP_GUID).Distinct().ToList();
                throw new BusinessException(string.Format(C.R("{0}[{1}]备货明细[{2}]已生成拣货明细"),C.R("ASSEMBLY_ID"), order.ASSEMBLY_ID, IListExtensions.Plain(guids)));
            }
        }

        public void Pick()
        {
            CheckExist();
            // The processor is chosen by an AssemblyOrderStatus value, not an AssemblyOrderStep.
            var process = this.flowProcessorFactory.CreateProcess(AssemblyOrderStatus.Picked);
            process.Exceute(order.ASSEMBLY_ID);
        }

        /// <summary>
        /// 组装
        /// </summary>
        public void Assembly()
        {
            CheckExist();
            var process = this.flowProcessorFactory.CreateProcess(AssemblyOrderStatus.Assemlby);
            process.Exceute(order.ASSEMBLY_ID);
        }


        /// <summary>
        /// 取消组装
        /// </summary>
        public void CancelAssembly()
        {
            CheckExist();
            // Cancelling assembly uses the forward CreateProcess with the Canceled status, not
            // CreateCancelProcess.
            var process = this.flowProcessorFactory.CreateProcess(AssemblyOrderStatus.Canceled);
            process.Exceute(order.ASSEMBLY_ID);
        }

        public void CancelPick()
        {
            CheckExist();
            var processor = this.flowProcessorFactory.CreateCancelProcess(AssemblyOrderStep.Picked);
            processor.Cancel(this.order.ASSEMBLY_ID);
        }

        /// <summary>
        /// 作业日志
        /// </summary>
        /// <param name="operation">动作</param>
        void Operation(Operation operation)
        {
            // The log entry is keyed by the order ID under the ASSEMBLY module, so order must
            // already be set.
            operationLogProcessor.Log(new OperationInfo()
            {
                BussnessId = order.ASSEMBLY_ID,
                OperationModule = OperationModule.ASSEMBLY,
                Operation = operation,
            });
        }

        void GetBom(string ownerId, string skuId)
        {
            // Reuses the cached BOM only when both owner and SKU match. A previous miss leaves bom
            // null, so the next call queries again. Only BOMs with IS_ACTIVE "Y" are found.
            if (bom != null && (bom.OWNER_ID == ownerId &&
                bom.SKU_ID == skuId))
            {
                return;
            }
            bom = this.repo.Get<bom>(g => g.SKU_ID == skuId && g.OWNER_ID == ownerId && g.IS_ACTIVE == "Y");
        }


        /// <summary>
        /// 构建标准模式明细
        /// </summary>
        List<AssemblyBomDetailEditDTO> BuildStandardBomDetail()
        {
            return BomDetails.Select(n =>
            {
                var a = AutoMapperTool.Map<bom_detail, AssemblyBomDetailEditDTO>(n);
                a.SKU_ID = n.COMPONENT_SKU_ID;
                a.SKU_NAME = n.COMPONENT_SKU_NAME;
                var assemblyQty = Order.ASSEMBLY_QTY;
                var bomQty = n.BOM_QTY;
                // Example: ASSEMBLY_QTY 5 and BOM_QTY 2 give a component quantity of 10. A null
                // order quantity gives null.
                a.ASSEMBLY_BOM_QTY = assemblyQty == null ? null : assemblyQty * bomQty;
                return a;
            }).ToList();
        }
        List<assembly_status> GenerateStatus()
        {
            var user = this.LoginUser;
            List<assembly_status> mds = new List<assembly_status>();
            var status = new SysCodeSetting(SysCodeSetting.ASSEMBLY_STATUS, this.unity);
            var all = status.Details;

            // Codes in this list get no status row; every other code in the ASSEMBLY_STATUS code
            // set gets one.
            List<string> filters = new List<string>() { "20", "40","51", "60","80" };

            foreach (var d in all)
            {
                if (filters.Contains(d.SYS_CODE) == false)
                {
                    assembly_status a1 = new assembly_status();
                    a1.GUID = Guid.NewGuid().ToString("N");
                    // SEQ_NO and SYS_CODE come from the code setting as text, and the conversions
                    // throw if they are not numeric.
                    a1.SEQ_NO = Convert.ToDecimal(d.SEQ_NO);
                    a1.STATUS = int.Parse(d.SYS_CODE);
                    a1.STATUS_NAME = d.SYS_CODE_DESCR_CH;
                    a1.ORDER_ID = order.ASSEMBLY_ID;
                    a1.WH_ID = order.WH_ID;
                    // Only the row for code "10" is stamped as executed now by the login user.
                    if (d.SYS_CODE == "10")
                    {
                        a1.EXECUTE_BY = user.UserID;
                        a1.EXECUTE_B_DATE = System.DateTime.Now;
                        a1.EXECUTE_E_DATE = System.DateTime.Now;
                    }
                    fillService.AutoFillModelData(a1);
                    mds.Add(a1);
                }
            }
            return mds;
        }
        void SetSetDefault(AssemblyOrderEditDTO editDTO)
        {
            if (string.IsNullOrEmpty(editDTO.SKU_NAME))
            {
                // This uses the same SKU owner that CheckSkuExist already checked.
                var skuOwnerId = string.IsNullOrEmpty(editDTO.SKU_OWNER_ID) ? editDTO.OWNER_ID : editDTO.SKU_OWNER_ID;
                // GetSku cannot return null here because CheckSkuExist already threw for a missing
                // SKU under this owner.
                editDTO.SKU_NAME = cacheOwnerInfo.GetSku(skuOwnerId, editDTO.SKU_ID).SKU_NAME;
            }
            // Status and warehouse are always overwritten, whatever the caller sent.
            editDTO.ASSEMBLY_STATUS = AssemblyOrderStatus.New.ToString();
            editDTO.WH_ID = CommonMethod.GetWhGid(unity);
        }
        void SetDetailDefault(AssemblyBomDetailEditDTO editDTO)
        {
            // Order ID and owner come from the order, replacing the DTO values. SKU_NAME is always
            // overwritten from the SKU cache.
            editDTO.ASSEMBLY_ID = order.ASSEMBLY_ID;
            editDTO.OWNER_ID = order.OWNER_ID;
            if (string.IsNullOrEmpty(editDTO.IS_MAIN_CONPONENT))
            {
                editDTO.IS_MAIN_CONPONENT = "N";
            }
            editDTO.SKU_NAME = cacheOwnerInfo.GetSku(order.OWNER_ID, editDTO.SKU_ID).SKU_NAME;
        }
        List<bom_detail> GetBomDetails()
        {
            return this.repo.GetByQuery<bom_detail>(a => a.BOM_ID == bom.BOM_ID, true, false);
        }
        void PrepareData(List<AssemblyBomDetailEditDTO> editDTOs)
        {
            // Setting SYS-10104 is registered for the order owner because CheckBomDetailQty reads
            // it. The batch's distinct SKUs are added to the owner cache before the per-line
            // lookups.
            this.cacheSysSetting.Register(order.OWNER_ID, new string[] { "SYS-10104" });
            var skuIds = editDTOs.Select(s => s.SKU_ID).Distinct().ToArray();
            this.cacheOwnerInfo.AddSkus(order.OWNER_ID, skuIds);
        }
        void CheckBomDetailExist()
        {
            // A BOM with no component lines blocks building standard-mode details.
            if (StringHelper.IsEmpty(BomDetails))
            {
                throw new BusinessException("OWNER_ID[" + order.OWNER_ID + "]SKU_ID[" + order.SKU_ID + "]" + "未维护组装子件信息");
            }
        }
        void CheckBomExist(AssemblyOrderEditDTO editDTO)
        {
            // Only standard mode requires an active BOM; other modes pass without one.
            if (editDTO.ASSEMBLY_MODE != AssemblyOrderMode.Standard)
            {
                return;
            }
            if (bom == null)
            {
                throw new BusinessException("OWNER_ID:" + editDTO.OWNER_ID + ",SKU_ID:" + editDTO.SKU_ID + "未维护组装件信息");
            }
        }
        void CheckBomExist()
        {
            if (Order.ASSEMBLY_MODE != AssemblyOrderMode.Standard)
            {
                return;
            }
            if (bom == null)
            {
                throw new BusinessException("OWNER_ID:" + Order.OWNER_ID + ",SKU_ID:" + Order.SKU_ID + "未维护组装件信息");
            }
        }

        /// <summary>
        /// Fields are checked in this order, and the first failure throws.
        /// </summary>
        void CheckRequire(AssemblyOrderEditDTO editDTO)
        {
            if (string.IsNullOrEmpty(editDTO.OWNER_ID))
            {
                throw new BusinessException("OWNER_ID" + "不能为空" + "!");
            }
            if (string.IsNullOrEmpty(editDTO.ASSEMBLY_MODE))
            {
                throw new BusinessException("ASSEMBLY_MODE" + "不能为空" + "!");
            }
            if (string.IsNullOrEmpty(editDTO.ASSEMBLY_LOC))
            {
                throw new BusinessException("ASSEMBLY_LOC" + "不能为空" + "!");
            }
            if (string.IsNullOrEmpty(editDTO.ASSEMBLY_PUTAWAY_LOC))
            {
                throw new BusinessException("ASSEMBLY_PUTAWAY_LOC" + "不能为空" + "!");
            }
            if (string.IsNullOrEmpty(editDTO.SKU_ID))
            {
                throw new BusinessException("SKU_ID" + "不能为空" + "!");
            }
            if (editDTO.ASSEMBLY_QTY <= 0)
            {
                throw new BusinessException("ASSEMBLY_QTY" + "必须大于0" + "!");
            }
        }

        void CheckExist(AssemblyOrderEditDTO editDTO)
        {
            if (editDTO == null)
            {
                throw new BusinessException("数据不能为空" + "！");
            }
        }

        void CheckDetailExist(AssemblyBomDetailEditDTO editDTO)
        {
            if (editDTO == null)
            {
                throw new BusinessException("数据不能为空" + "！");
            }
        }

        /// <summary>
        /// Also throws when Init has not been called or the provider found no order. In that case
        /// the message uses the provider's OrderId.
        /// </summary>
        public void CheckExist()
        {
            if (order == null)
            {
                throw new BusinessException(string.Format(C.R("组装单[{0}]不存在或已删除"), relatedData.OrderId));
            }
        }
        void CheckBomDetailExist(AssemblyBomDetailEditDTO editDTO)
        {
            // In non-standard modes any SKU may be a component. In standard mode the SKU must be a
            // component of the cached BOM for the order owner.
            if (order.ASSEMBLY_MODE != AssemblyOrderMode.Standard)
            {
                return;
            }
            var bomDetail = BomDetails.FirstOrDefault(f => f.OWNER_ID == this.order.OWNER_ID &&
                                                           f.COMPONENT_SKU_ID == editDTO.SKU_ID);
            if (bomDetail == null)
            {
                throw new BusinessException("OWNER_ID:" + editDTO.OWNER_ID + ",SKU_ID:" + editDTO.SKU_ID + "子件货品不存在");
            }
        }
        void CheckSkuExist(AssemblyBomDetailEditDTO editDTO)
        {
            // The lookup uses the order's owner, because SetDetailDefault has not yet copied it
            // into the DTO.
            var skumodel = cacheOwnerInfo.GetSku(order.OWNER_ID, editDTO.SKU_ID);
            if (skumodel == null)
            {
                throw new BusinessException("OWNER_ID:" + editDTO.OWNER_ID + ",SKU_ID:" + editDTO.SKU_ID + "货品不存在");
            }


        }


        /// <summary>
        /// 检查组装单子件数量
        /// </summary>
        /// <param name="adto">子件明细</param>
        public void CheckBomDetailQty(AssemblyBomDetailEditDTO adto)
        {            
            //子件需求数量(BOM用量*组装件份数)
            var totalBomQty = adto.BOM_QTY * order.ASSEMBLY_QTY;
            //组装单子件需求数量[明细]
            var editBomQty = adto.ASSEMBLY_BOM_QTY;
            // Example: BOM_QTY 2 and ASSEMBLY_QTY 5 require 10, so a line with 8 mismatches. A
            // mismatch throws unless setting SYS-10104 is on and the mode is not standard.
            if (totalBomQty != editBomQty)
            {
                //允许子件数量不一致=开，子件数量 = 组装数量*组装子件用量
                //自由组装不允许
                if (!this.cacheSysSetting.IsSettingSwitchOn("SYS-10104")  ||   AssemblyOrderMode.Standard.Equals(order.ASSEMBLY_MODE))
                {
                    throw new Exception(C.R("VAS_000009"));
                }
            }
        }

        void CheckDetailRequire(AssemblyBomDetailEditDTO editDTO)
        {
            // Checks the quantities before the SKU, so a line with several faults reports the
            // quantity first.
            if (editDTO.BOM_QTY <= 0)
            {
                throw new BusinessException("BOM_QTY" + "必须大于0" + "！");
            }
            if (editDTO.ASSEMBLY_BOM_QTY <= 0)
            {
                throw new BusinessException("ASSEMBLY_BOM_QTY" + "必须大于0" + "！");
            }
            if (string.IsNullOrEmpty(editDTO.SKU_ID))
            {
                throw new BusinessException("SKU_ID" + "不能为空" + "!");
            }
        }

        /// <summary>
        /// Backing value for MaxBomDetailLineId. It is null until the setter runs and is cleared
        /// again by ResetDetail.
        /// </summary>
        decimal? maxBomDetailLineId;
        /// <summary>
        /// GUIDs of the stockup rows that the confirm methods work on, set by either SetProcessData
        /// overload.
        /// </summary>
        List<string> stockupGuids;

        public void SetProcessData(Dictionary<production_stockup_detail, decimal> processData)
        {
            this.processData = processData;
            // The GUIDs are taken from the dictionary keys, with duplicates removed.
            this.stockupGuids = processData.Select(s => s.Key.GUID).Distinct().ToList();
        }

        public void SetProcessData(List<string> stockupGuids)
        {
            // This overload leaves processData as it is, so a dictionary set by an earlier call
            // still drives StockupConfirm.
            this.stockupGuids = stockupGuids;
        }

        public void Close()
        {
            CheckExist();
            var processor = this.flowProcessorFactory.CreateProcess(AssemblyOrderStep.Closed);
            // The close is logged only after the processor returns without throwing.
            processor.Exceute(order.ASSEMBLY_ID);
            Operation(SCM.WMS7.Service.OperationLog.Operation.Close);
        }

        void PreLoad(AssemblyOrderEditDTO editDTO)
        {
            // Fills the owner and location caches that CheckOwnerExist, CheckSkuExist and
            // CheckLocExist read later.
            var ownerId = string.IsNullOrEmpty(editDTO.SKU_OWNER_ID) ? editDTO.OWNER_ID : editDTO.SKU_OWNER_ID;
            cacheOwnerInfo.AddOwners(new string[] { ownerId }, false);
            this.cacheLocation.RegisterIds(new List<string>() { editDTO.ASSEMBLY_LOC,editDTO.ASSEMBLY_PUTAWAY_LOC});
        }

        void CheckLocExist(AssemblyOrderEditDTO editDTO)
        {
            
            // Both locations are looked up before either is checked, so a missing assembly
            // location is reported first.
            var assLoc = this.cacheLocation.GetLocation(editDTO.ASSEMBLY_LOC);
            var assPutAwayLoc = this.cacheLocation.GetLocation(editDTO.ASSEMBLY_PUTAWAY_LOC);

            if (assLoc == null)
            {
                throw new BusinessException(string.Format(C.R("{0}:[{1}]不存在或已删除"), C.R("ASSEMBLY_LOC"), editDTO.ASSEMBLY_LOC));
            }
            if (assPutAwayLoc == null)
            {
                throw new BusinessException(string.Format(C.R("{0}:[{1}]不存在或已删除"), C.R("ASSEMBLY_PUTAWAY_LOC"), editDTO.ASSEMBLY_PUTAWAY_LOC));
            }
        }

    }
}
