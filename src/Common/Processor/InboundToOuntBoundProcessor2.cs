/*
 * Creates warehouse documents in two ways, both driven by fields that the Set methods fill before
 * the call. RCreate builds a new receipt from a header edit model and its detail edit models. It
 * checks that the owner has a receipt setting for the receipt type, draws a receipt number and
 * builds the process steps from that setting. It then fills in SKU and pack defaults on each
 * detail line, converts quantities to base units and writes the header, its side tables, the
 * detail, lot and UDF rows and the process rows in one commit. Create turns a loaded receipt into
 * a shipping order. It checks that the receipt exists, that its status is allowed and that an
 * owner outbound setting matches its type, then builds the header, the lines, the process steps
 * and the totals before saving. Owner settings and receipt history are loaded lazily and cached in
 * fields, and SetReceipt clears most of that cache.
 */
using AutoMapper;
using AutoMapper.Configuration.Annotations;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Api;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Services;
using SCM.WMS7.Service.Utilty;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor
{
    /// <summary>
    /// 入库单转出库单处理器v2版
    /// </summary>
    public class InboundToOuntBoundProcessor2
    {
        /// <summary>
        /// 容器
        /// </summary>
        private IWmsWorkContext _unity;
        /// <summary>
        /// Repository for every read here and for most inserts; the data context resolved from
        /// _unity also receives bulk detail rows before SaveChanges and Commit run.
        /// </summary>
        private CrudRepositoryBase _repo;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public InboundToOuntBoundProcessor2(IWmsWorkContext unity, CrudRepositoryBase repo)
        {
            // The constructor stores the container and repository first, because the two lines
            // after it resolve the owner cache and warehouse model through the container.
            this._unity = unity;
            this._repo = repo;
            // Owner cache used by the OpSetting and RpSetting getters and by both ID generators.
            this._cacheOwner = unity.Resolve<CacheOwnerInfo>();
            // Warehouse model passed to the number sequence service, so receipt and shipping
            // numbers are drawn per warehouse.
            this._whModel = CommonMethod.GetWh(unity);
        }
        private CacheOwnerInfo _cacheOwner;
        /// <summary>
        /// Kept only for the error message in CheckReceiptExist; set together with _receipt in
        /// SetReceipt.
        /// </summary>
        private string _receiptId;
        private receipt _receipt;
        /// <summary>
        /// Lazily filled by ReceiptDetailHistories; reset to null by Clear so a new receipt reloads
        /// its own history.
        /// </summary>
        private List<receipt_detail_history> _receiptDetailHistories;
        private List<ReceiptDetailEditDTO> _receiptDetails;
        /// <summary>
        /// Filled either lazily by OpSetting or directly by SetOpSetting; Clear resets it, so a
        /// value given through SetOpSetting before SetReceipt is lost.
        /// </summary>
        private owner_op_setting _opSetting;
        /// <summary>
        /// Filled lazily by RpSetting and read directly in SaveReceipt; Clear does not reset it, so
        /// it keeps the first match found by this instance.
        /// </summary>
        private owner_rp_setting _rpSetting;
        private ShippingOrderEditDTO _shippingOrder;
        private List<ShippingOrderDetailEditDTO> _shippingOrderDetails;
        private shipping_process _shippingOrderProcess;
        private List<shipping_process_list> _shippingOrderProcessList;
        /// <summary>
        /// Outbound step codes that GenerateShippingProcessList turns into process rows; any other
        /// configured step code is skipped.
        /// </summary>
        private static readonly List<int> allProcess =
            new List<int>() { OrderStatus.New, OrderStatus.Allocated, OrderStatus.Picked, OrderStatus.Shipped, CommonStatus.Cancelled, CommonStatus.Closed };
        /// <summary>
        /// Inbound step codes that GenerateReceiptProcessList turns into process rows; any other
        /// configured step code is skipped.
        /// </summary>
        private static readonly List<int> allRProcess =
            new List<int>() { ReceiptStatus.New, ReceiptStatus.Arrival, ReceiptStatus.Palletized, ReceiptStatus.Received, CommonStatus.Cancelled, CommonStatus.Closed };
        private UDFSettingDTO _udfDetail;
        private customer _customer;

        /// <summary>
        /// Header edit model for RCreate; RpSetting, GenerateRId and the optional order UDF mapping
        /// in GenerateShippingOrder all read it, so it must be set before those run.
        /// </summary>
        private ReceiptEditDTO _receiptEditDTO;
        /// <summary>
        /// Warehouse settings read once in the constructor; never reloaded even if the receipt
        /// belongs to another warehouse.
        /// </summary>
        private WHConfigQueryDTO _whModel;

        /// <summary>
        /// 入库单
        /// </summary>
        private receipt Receipt { get { return _receipt; } }

        /// <summary>
        /// 入库单历史明细
        /// </summary>
        private List<receipt_detail_history> ReceiptDetailHistories
        {
            get
            {
                // A null field means not loaded yet; an empty list from the query is cached as is
                // and is not queried again.
                if (_receiptDetailHistories == null)
                {
                    // Queries by _receipt.RECEIPT_ID, so a receipt must already be set when this
                    // getter is first read.
                    _receiptDetailHistories = GetReceiptDetailHistory();
                }
                return _receiptDetailHistories;
            }
        }



        /// <summary>
        /// 货主出库类型设置参数
        /// </summary>
        private owner_op_setting OpSetting
        {
            get
            {
                // While no match has been found the field stays null, so every read queries the
                // cache again until a setting matches or SetOpSetting supplies one.
                if (_opSetting == null)
                {
                    // Settings are looked up by the loaded receipt's owner, so Receipt must not be
                    // null here.
                    var settings = _cacheOwner.GetOwnerOpSettings(Receipt.OWNER_ID);
                    if (settings != null)
                    {
                        // The receipt type code is compared with the outbound ORDER_TYPE_SC, so
                        // the outbound type used for the conversion is the one with the same code
                        // as the receipt type; with several matches the first one wins.
                        _opSetting = settings.FirstOrDefault(n => n.ORDER_TYPE_SC == Receipt.RECEIPT_TYPE_SC);
                    }
                }
                return _opSetting;
            }
        }

        /// <summary>
        /// 货主入库类型设置参数
        /// </summary>
        private owner_rp_setting RpSetting
        {
            get
            {
                // Same lazy rule as OpSetting: a null result is not cached and is looked up again
                // on the next read.
                if (_rpSetting == null)
                {
                    // Keyed on the header edit model rather than on Receipt, so SetReceiptEditDto
                    // must run first or this throws on a null model.
                    var settings = _cacheOwner.GetOwnerRpSettings(_receiptEditDTO.OWNER_ID);
                    if (settings != null)
                    {
                        // Picks the first owner receipt setting whose RECEIPT_TYPE_SC equals the
                        // edit model's receipt type.
                        _rpSetting = settings.FirstOrDefault(n => n.RECEIPT_TYPE_SC == _receiptEditDTO.RECEIPT_TYPE_SC);
                    }
                }
                return _rpSetting;
            }
        }

        /// <summary>
        /// 忽略生成批次信息
        /// </summary>
        public bool IgnoreLot { get; set; }
        /// <summary>
        /// 是否自动生成ID
        /// </summary>
        public bool IsAutoCreateID { get; set; }
        /// <summary>
        /// 是否根据《货主UDF映射设置》表映射订单UDF信息
        /// </summary>
        public bool IsMappingOrderUDF { get; set; }
        /// <summary>
        /// 限制入库单状态
        /// </summary>
        public List<int> RestrictReceiptStatus { get; set; }

        /// <summary>
        /// 是否将入库单UDF带入出库单明细
        /// </summary>
        public bool IsPassOnUdfDetail { get; set; }
        /// <summary>
        /// 指定需要带入出库单明细的UDF
        /// </summary>
        public List<string> PassOnUdfDetailNames { get; set; }

        /// <summary>
        /// 设置入库单
        /// </summary>
        /// <param name="receiptId"></param>
        public void SetReceiptId(string receiptId)
        {
            // A receipt ID that does not exist gives a null receipt, and SetReceipt then throws
            // ArgumentNullException; CheckReceiptExist never sees that case.
            SetReceipt(GetReceipt(receiptId));
        }

        /// <summary>
        /// 根据单头编辑模型映射单头和单头处理进度信息
        /// </summary>
        /// <param name="receiptEditDTO"></param>
        public void SetReceiptEditDto(ReceiptEditDTO receiptEditDTO)
        {
            // Only stores the model; RECEIPT_ID and several other fields on it are overwritten
            // later by RCreate and SaveReceipt.
            _receiptEditDTO = receiptEditDTO;
        }

        /// <summary>
        /// 设置货主客户表资料
        /// </summary>
        /// <param name="customer"></param>
        public void SetCustomer(customer customer)
        {
            // When set, GenerateShippingOrder copies the customer's CUSTOMER_ properties onto the
            // shipping order header.
            _customer = customer;
        }

        /// <summary>
        /// 设置货主出库参数
        /// </summary>
        /// <param name="opSetting"></param>
        public void SetOpSetting(owner_op_setting opSetting)
        {
            // Call this after SetReceipt or SetReceiptId, because SetReceipt clears the field.
            _opSetting = opSetting;
        }


        /// <summary>
        /// 设置入库单明细
        /// </summary>
        public void SetReceiptDetails(List<ReceiptDetailEditDTO> receiptDetails)
        {
            // A non-empty list makes Create build lines from these models instead of from receipt
            // history; SaveReceipt also changes these objects in place, for example converting
            // EXPECTED_QTY to base units.
            _receiptDetails = receiptDetails;
        }

        /// <summary>
        /// 货主入库单字段定义对象
        /// </summary>
        public void SetUdfDetail(UDFSettingDTO udfDetail)
        {
            _udfDetail = udfDetail;
        }

        /// <summary>
        /// 设置入库单
        /// </summary>
        /// <param name="receipt"></param>
        public void SetReceipt(receipt receipt)
        {
            // A null receipt is rejected before Clear, so a failed call leaves the previous
            // receipt and its cached state in place.
            if (receipt == null)
            {
                throw new ArgumentNullException("receipt");
            }
            // Clear runs before the new receipt is stored, so settings, history and generated
            // shipping data from an earlier receipt cannot leak into the next Create.
            Clear();
            _receiptId = receipt.RECEIPT_ID;
            _receipt = receipt;


        }

        /// <summary>
        /// 清空数据
        /// </summary>
        private void Clear()
        {
            // Only receipt-derived and generated shipping state is reset; _rpSetting,
            // _receiptEditDTO, _receiptDetails, _customer and the flag properties keep their
            // values across receipts.
            _receipt = null;
            _receiptDetailHistories = null;
            _opSetting = null;
            _shippingOrder = null;
            _shippingOrderDetails = null;
            _shippingOrderProcess = null;
            _shippingOrderProcessList = null;
        }

        /// <summary>
        /// 获取入库单
        /// </summary>
        /// <param name="receiptId"></param>
        /// <returns></returns>
        private receipt GetReceipt(string receiptId)
        {
            // Returns whatever the repository gives for an unknown ID; SetReceiptId relies on
            // SetReceipt to reject a null.
            return _repo.GetByID<receipt>(receiptId);
        }
        #region 入库模块
        /// <summary>
        /// 获取入库单明细备份
        /// </summary>
        /// <returns></returns>
        private List<receipt_detail_history> GetReceiptDetailHistory()
        {
            // Loads every history row for the current receipt; used only when Create has no detail
            // edit models.
            return _repo.GetByQuery<receipt_detail_history>(n => n.RECEIPT_ID == _receipt.RECEIPT_ID, true);
        }

        /// <summary>
        /// 检查出入库类型是否匹配
        /// </summary>
        private void CheckReceiptTypeMatch()
        {
            // Reading RpSetting here also fills _rpSetting, which SaveReceipt later reads
            // directly; RCreate therefore has to run this check before saving.
            if (RpSetting == null)
            {
                throw new BusinessException("未查询到匹配的入库类型");
            }
        }
        /// <summary>
        /// 生成入库单处理流程
        /// </summary>
        /// <returns></returns>
        private List<receipt_process_list> GenerateReceiptProcessList()
        {

            //获取翻译
            var sysCodes = CommonMethod.GetSysCodeDictonary("ExecuteOpStep", _unity);

            var processList = new List<receipt_process_list>();
            // Steps are taken from the owner receipt setting's step list in SEQ_NO order, so
            // process rows come out in configured sequence.
            var receiptProcessSettings = _repo.GetByQuery<owner_rp_setting_list>(d => d.ORPS_GUID == RpSetting.ORPS_GUID, true, true)
                .OrderBy(o => o.SEQ_NO).ToList();

            // An empty step list means the owner's receipt type is not set up, and creation stops
            // before anything is written.
            if (receiptProcessSettings.Count == 0)
            {
                //货主{0}入库类型:{1}流程方案维护有误
                throw new BusinessException(C.R("Processor_000053") + OpSetting.OWNER_ID + "," + C.R("RECEIPT_TYPE_SC") + ":" + RpSetting.RECEIPT_TYPE_SC + C.R("Processor_000054"));
            }
            foreach (var receiptProcessSetting in receiptProcessSettings)
            {
                // Filters configured steps to the codes in allRProcess, so unknown step codes
                // produce no process row.
                if (allRProcess.Contains(receiptProcessSetting.EXECUTE_STEP_SC))
                {
                    var timeStamp = new receipt_process_list
                    {
                        GUID = CommonMethod.GenerateGUID(),
                        RECEIPT_ID = _receiptEditDTO.RECEIPT_ID,
                        SEQ_NO = receiptProcessSetting.SEQ_NO,
                        EXECUTE_RPSTEP_SC = receiptProcessSetting.EXECUTE_STEP_SC,
                        EXECUTE_RPSTEP_DESCR = receiptProcessSetting.EXECUTE_STEP_DESCR,
                        PROCESS_STATUS = ProcessStatus.New
                    };

                    // A system-code translation, when one exists for the step code, replaces the
                    // description copied from the setting.
                    if (sysCodes.ContainsKey(receiptProcessSetting.EXECUTE_STEP_SC.ToString()))
                    {
                        timeStamp.EXECUTE_RPSTEP_DESCR = sysCodes[receiptProcessSetting.EXECUTE_STEP_SC.ToString()];
                    }

                    // The step whose code equals OrderStatus.New is stamped with the current time
                    // as start and end and marked complete; every other step stays at
                    // ProcessStatus.New.
                    if (timeStamp.EXECUTE_RPSTEP_SC == OrderStatus.New)
                    {
                        timeStamp.EXECUTE_B_DATE = DateTime.Now;
                        timeStamp.EXECUTE_E_DATE = DateTime.Now;
                        timeStamp.PROCESS_STATUS = ProcessStatus.Complete;
                    }

                    processList.Add(timeStamp);

                }

            }

            // May be empty if no configured step passes the filter; that list is still used to
            // build the flow status and is saved as is.
            return processList;
        }

        /// <summary>
        /// 生成入库单处理进度
        /// </summary>
        /// <returns></returns>
        private receipt_process GenerateReceiptProcess(List<receipt_process_list> processList)
        {
            // Copies the setting's stage flags onto the process record and derives the flow text
            // from the setting's flow and the generated step list with the "IN" direction.
            var receiptProcess = new receipt_process()
            {
                RECEIPT_ID = _receiptEditDTO.RECEIPT_ID,
                ORPS_GUID = RpSetting.ORPS_GUID,
                IS_RECEIPT_ARRIVAL = RpSetting.IS_ARRIVAL,
                IS_RECEIPT_PALLETIZED = RpSetting.IS_PALLETIZED,
                IS_RECEIPT_PREQC = RpSetting.IS_PREQC,
                IS_RECEIPT_PUTAWAY = RpSetting.IS_PUTAWAY,
                IS_RECEIPT_QC = RpSetting.IS_QC,
                IS_RECEIPT_PTQC = RpSetting.IS_PTQC,
                RECEIPT_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(_receiptEditDTO.RECEIPT_ID, RpSetting.RECEIPT_OPERATION_FLOW, processList, "IN", true),
            };

            return receiptProcess;
        }

        public string RCreate()
        {
            // Fails fast on a missing receipt setting before a number is taken from the sequence.
            CheckReceiptTypeMatch();

            //生成唯一ID
            _receiptEditDTO.RECEIPT_ID = GenerateRId();

            //生成入库流程
            var processList = GenerateReceiptProcessList();

            //生成入库单处理进度
            var receiptProcess = GenerateReceiptProcess(processList);

            // Writes and commits everything in one unit of work; the generated ID is returned only
            // if saving did not throw.
            SaveReceipt(processList, receiptProcess);

            return _receiptEditDTO.RECEIPT_ID;
        }

        private void SaveReceipt(List<receipt_process_list> processList, receipt_process receiptProcess)
        {
            var unitOfWork = _unity.Resolve<UnitOfWork<scmwmsContext>>();
            var baseService = _unity.Resolve<BaseService>();
            // Resolved again from the container here; warehouse, SKU and SKU rule data are added
            // to this instance before they are read.
            var cacheOwner = _unity.Resolve<CacheOwnerInfo>();
            var skuService = _unity.Resolve<ISkuPackService>();
            // The warehouse is loaded into the cache first so the company lookup below can resolve
            // it.
            cacheOwner.AddWarehouse(_receiptEditDTO.WAREHOUSE_ID);
            // The target warehouse is forced to the receipt's own warehouse, and the original
            // order ID is taken from the external receipt ID.
            _receiptEditDTO.TO_WAREHOUSE_ID = _receiptEditDTO.WAREHOUSE_ID;
            _receiptEditDTO.COMPANY_ID = cacheOwner.GetCompanyId(_receiptEditDTO.WAREHOUSE_ID);
            _receiptEditDTO.ORIGINAL_ORDER_ID = _receiptEditDTO.EXTERNAL_RECEIPT_ID;
            // Uses the cached _rpSetting field directly, which CheckReceiptTypeMatch has already
            // filled on the RCreate path.
            _receiptEditDTO.DEFAULT_IQC_HANDLING = _rpSetting.IQC_HANDLING_SC;
            _receiptEditDTO.STATUS_CHANGE_DATE = DateTime.Now;

            //保存单头档

            var rmodel = new SCM.WMS7.Model.Models.receipt();
            // Each of the five header tables is filled by mapping the same edit model, then system
            // fields are filled in and nulls converted before the entity is queued.
            WmsAutoMapper.Mapper.Map(_receiptEditDTO, rmodel);
            baseService.AutoFillModelData(rmodel);
            rmodel.ConvertNULL(true);
            _repo.Insert(rmodel);

            var rapModel = new SCM.WMS7.Model.Models.receipt_arrival();
            WmsAutoMapper.Mapper.Map(_receiptEditDTO, rapModel);
            baseService.AutoFillModelData(rapModel);
            rapModel.ConvertNULL(true);
            _repo.Insert(rapModel);

            var rtrModel = new SCM.WMS7.Model.Models.receipt_trade_partner();
            WmsAutoMapper.Mapper.Map(_receiptEditDTO, rtrModel);
            baseService.AutoFillModelData(rtrModel);
            rtrModel.ConvertNULL(true);
            _repo.Insert(rtrModel);

            var trModel = new SCM.WMS7.Model.Models.receipt_transport();
            WmsAutoMapper.Mapper.Map(_receiptEditDTO, trModel);
            baseService.AutoFillModelData(trModel);
            trModel.ConvertNULL(true);
            _repo.Insert(trModel);

            var rudfModel = new SCM.WMS7.Model.Models.receipt_udf();
            WmsAutoMapper.Mapper.Map(_receiptEditDTO, rudfModel);
            baseService.AutoFillModelData(rudfModel);
            rudfModel.ConvertNULL(true);
            _repo.Insert(rudfModel);


            var receiptDetails = new List<receipt_detail>();
            var receiptDetailLots = new List<receipt_detail_lot>();
            var receiptDetailUdfs = new List<receipt_detail_udf>();

            //补充字段
            _receiptDetails.ForEach(f =>
            {
                // Each detail takes owner and receipt ID from the header, and the SKU owner is set
                // to the header owner as well.
                f.OWNER_ID = _receiptEditDTO.OWNER_ID;
                f.RECEIPT_ID = _receiptEditDTO.RECEIPT_ID;
                f.SKU_OWNER_ID = _receiptEditDTO.OWNER_ID;

                f = f.ToConvertValue<ReceiptDetailEditDTO>();
            });

            //加载SKU和SKU规则
            var skus = _receiptDetails.GroupBy(g => g.SKU_ID).Select(s => s.Key).ToList();
            cacheOwner.AddSkus(_receiptEditDTO.OWNER_ID, skus.ToArray());
            cacheOwner.AddSkuRules(_receiptEditDTO.OWNER_ID, skus.ToArray());
            // Pack definitions are registered for the distinct pack IDs given on the lines before
            // Init is called for each line.
            skuService.Register2(_receiptDetails.Select(s => s.PACK_ID).Distinct().ToList());

            // Only lines with LINE_ID 0 are numbered, from a counter that advances on each such
            // line; for example incoming IDs 0, 5, 0 become 1, 5, 2.
            int lineId = 1;
            foreach (var rd in _receiptDetails)
            {
                if (rd.LINE_ID == 0)
                {
                    rd.LINE_ID = lineId++;
                }
                var model = new receipt_detail();
                model.RECEIPT_STATUS_SC = ReceiptStatus.New;

                var sku = cacheOwner.GetSku(rd.OWNER_ID, rd.SKU_ID);
                // Empty SKU name and pack ID fall back to the SKU master values; a pack still
                // empty after that stops the whole save with code 355.
                rd.SKU_NAME = string.IsNullOrEmpty(rd.SKU_NAME) ? sku.SKU_NAME : rd.SKU_NAME;
                rd.PACK_ID = string.IsNullOrEmpty(rd.PACK_ID) ? sku.PACK_ID : rd.PACK_ID;
                if (string.IsNullOrEmpty(rd.PACK_ID))
                {
                    throw new BusinessException(rd.PACK_ID + C.R("包装不存在"), 355); // 包装不存在
                }

                // Init selects the line's pack; a missing pack raises code 372 and a pack without
                // a base unit (EAPack) raises a separate error.
                skuService.Init(rd.PACK_ID);
                if (!skuService.HasPack)
                {
                    throw new BusinessException(rd.PACK_ID + "," + C.R("VAS_000253"), 372); // 包装不存在
                }
                if (skuService.EAPack == null)
                {
                    throw new BusinessException(C.R("sku:" + rd.SKU_ID + ",包装:" + rd.PACK_ID + "," + C.R("包装单位不存在")));
                }
                string uomId = skuService.EAPack.UOM_ID;

                // Both the base unit and the order unit default to the pack's base unit when not
                // supplied.
                rd.EA_UOM_ID = string.IsNullOrEmpty(rd.EA_UOM_ID) ? uomId : rd.EA_UOM_ID;
                rd.UOM_ID = string.IsNullOrEmpty(rd.UOM_ID) ? uomId : rd.UOM_ID;

                // The pack line for the order unit gives the conversion factor; no pack line for
                // that unit aborts the save.
                var packDetail = skuService.GetPackByUom(rd.UOM_ID);
                if (packDetail == null)
                {
                    throw new Exception(C.R("sku:" + rd.SKU_ID + ",包装:" + rd.PACK_ID + ",单位" + rd.UOM_ID + ",包装维护有误"));
                }

                // A null PACK_QTY counts as 1, so such a unit is treated as the base unit.
                var packQty = packDetail.PACK_QTY ?? decimal.One;
                rd.PACK_QTY = packQty;

                // Expected quantity is converted to base units, for example 3 of a unit with
                // PACK_QTY 12 becomes 36; everything after this uses the converted value.
                rd.EXPECTED_QTY = rd.EXPECTED_QTY * packQty;

                var skuRule = cacheOwner.GetSkuRule(rd.SKU_OWNER_ID, rd.SKU_ID);
                // Null and zero both count as not supplied, so dimensions and weights fall back to
                // the SKU master and unit price to the SKU rule's PO_PRICE.
                rd.LENGTH = rd.LENGTH == null || (rd.LENGTH == 0) ? sku.LENGTH : rd.LENGTH;
                rd.WIDTH = rd.WIDTH == null || (rd.WIDTH == 0) ? sku.WIDTH : rd.WIDTH;
                rd.HEIGHT = rd.HEIGHT == null || (rd.HEIGHT == 0) ? sku.HEIGHT : rd.HEIGHT;
                rd.VOLUME = rd.VOLUME == null || (rd.VOLUME == 0) ? sku.VOLUME : rd.VOLUME;
                rd.GROSS_WGT = rd.GROSS_WGT == null || (rd.GROSS_WGT == 0) ? sku.GROSS_WGT : rd.GROSS_WGT;
                rd.NET_WGT = rd.NET_WGT == null || (rd.NET_WGT == 0) ? sku.NET_WGT : rd.NET_WGT;
                rd.UNIT_PRICE = rd.UNIT_PRICE == null || (rd.UNIT_PRICE == 0) ? skuRule.PO_PRICE : rd.UNIT_PRICE;
                // Totals are filled only when not supplied, from the unit value times the
                // converted quantity; for example GROSS_WGT 0.5 and EXPECTED_QTY 36 give
                // TOTAL_GROSS_WGT 18.
                rd.TOTAL_GROSS_WGT = rd.TOTAL_GROSS_WGT == null || (rd.TOTAL_GROSS_WGT == 0) ? rd.GROSS_WGT * rd.EXPECTED_QTY : rd.TOTAL_GROSS_WGT;
                rd.TOTAL_NET_WGT = rd.TOTAL_NET_WGT == null || (rd.TOTAL_NET_WGT == 0) ? rd.NET_WGT * rd.EXPECTED_QTY : rd.TOTAL_NET_WGT;
                rd.TOTAL_VOLUME = rd.TOTAL_VOLUME == null || (rd.TOTAL_VOLUME == 0) ? rd.VOLUME * rd.EXPECTED_QTY : rd.TOTAL_VOLUME;
                rd.TOTAL_AMOUNT = rd.TOTAL_AMOUNT == null || (rd.TOTAL_AMOUNT == 0) ? rd.UNIT_PRICE * rd.EXPECTED_QTY : rd.TOTAL_AMOUNT;
                WmsAutoMapper.Mapper.Map(rd, model);
                baseService.AutoFillModelData(model);
                model.ConvertNULL(true);
                receiptDetails.Add(model);
                var rdlModel = new receipt_detail_lot();
                // With IgnoreLot set, the lot row carries only SKU owner, receipt ID and line ID;
                // otherwise it is mapped from the line and given the owner's default lot
                // attributes for the "OT" kind.
                if (IgnoreLot == false)
                {
                    WmsAutoMapper.Mapper.Map(rd, rdlModel);

                    CommonMethod.SetLotAttrDefault(_unity, rdlModel, "OT", model.SKU_OWNER_ID, model.OWNER_ID, model.SKU_ID);
                }
                else
                {
                    rdlModel.SKU_OWNER_ID = rd.SKU_OWNER_ID;
                    rdlModel.RECEIPT_ID = rd.RECEIPT_ID;
                    rdlModel.LINE_ID = rd.LINE_ID;
                }
                baseService.AutoFillModelData(rdlModel);
                receiptDetailLots.Add(rdlModel);

                var rdudfModel = new receipt_detail_udf();
                WmsAutoMapper.Mapper.Map(rd, rdudfModel);
                baseService.AutoFillModelData(rdudfModel);
                receiptDetailUdfs.Add(rdudfModel);
            }

            // Header totals come from the built detail entities; Sum over nullable decimals skips
            // nulls, so a line without TOTAL_AMOUNT adds nothing.
            rmodel.TOTAL_EXPECTED_QTY = receiptDetails.Sum(s => s.EXPECTED_QTY) ?? decimal.Zero;
            rmodel.TOTAL_AMOUNT = receiptDetails.Sum(s => s.TOTAL_AMOUNT) ?? decimal.Zero;
            _repo.Insert(rmodel);

            _repo.Insert(rapModel);
            _repo.Insert(rtrModel);
            _repo.Insert(trModel);
            _repo.Insert(rudfModel);
            // Detail, lot and UDF rows are added straight to the data context's sets and are
            // written by the SaveChanges call below.
            unitOfWork.DataContext.receipt_detail.AddRange(receiptDetails);
            unitOfWork.DataContext.receipt_detail_lot.AddRange(receiptDetailLots);
            unitOfWork.DataContext.receipt_detail_udf.AddRange(receiptDetailUdfs);

            // System fields are filled on the process record and on every step before they are
            // added to the context.
            baseService.AutoFillModelData(receiptProcess);
            _repo.Insert(receiptProcess);
            foreach (var process in processList)
            {
                baseService.AutoFillModelData(process);
            }
            unitOfWork.DataContext.receipt_process_list.AddRange(processList);

            // SaveChanges writes the queued changes and Commit(true) then commits the unit of
            // work; an exception in either leaves the rest of the method unreached.
            unitOfWork.DataContext.SaveChanges();
            unitOfWork.Commit(true);
            // The saved header becomes the current receipt, so a later Create on this instance
            // converts it without reloading; _receiptId and the cached state are not updated here.
            _receipt = rmodel;
        }
        #endregion

        #region 出入库转换
        /// <summary>
        /// 创建出库单
        /// </summary>
        /// <returns></returns>
        public string Create()
        {
            // Validation runs first, so nothing is generated for a missing receipt, a disallowed
            // status or an owner without a matching outbound type.
            CheckReceiptExist();
            CheckReceiptStatus();
            CheckOrderTypeMatch();
            // The header must be built before the lines, which copy its SHIPPING_ORDER_ID and
            // ORDER_STATUS_SC, and before the process steps, which use its ID.
            GenerateShippingOrder();
            GenerateShippingOrderDetails();
            GenerateShippingProcessList();
            GenerateShippingProcess();
            // Totals are filled last, from the finished lines, overwriting the zeros set on the
            // header.
            CalculateTotalFromDetail();

            Save();
            return _shippingOrder.SHIPPING_ORDER_ID;
        }

        /// <summary>
        /// 保存出库单（主单、运输、往来单位、UDF）、明细、处理进度与流程，并提交
        /// </summary>
        private void Save()
        {
            // Each insert here goes through the repository, and SaveChanges then Commit(true)
            // write them together at the end.
            var unitOfWork = _unity.Resolve<UnitOfWork<scmwmsContext>>();
            var baseService = _unity.Resolve<BaseService>();

            // The header edit model is mapped into four entities: order, transport, trade partner
            // and UDF, each with its system fields filled before insert.
            var order = WmsAutoMapper.Mapper.Map<ShippingOrderEditDTO, shipping_order>(_shippingOrder);
            baseService.AutoFillModelData(order);
            _repo.Insert(order);
            var transport = WmsAutoMapper.Mapper.Map<ShippingOrderEditDTO, shipping_transport>(_shippingOrder);
            baseService.AutoFillModelData(transport);
            _repo.Insert(transport);
            var tradePartner = WmsAutoMapper.Mapper.Map<ShippingOrderEditDTO, shipping_trade_partner>(_shippingOrder);
            baseService.AutoFillModelData(tradePartner);
            _repo.Insert(tradePartner);
            var udf = WmsAutoMapper.Mapper.Map<ShippingOrderEditDTO, shipping_udf>(_shippingOrder);
            baseService.AutoFillModelData(udf);
            _repo.Insert(udf);

            // Each line is mapped and inserted one at a time, in the order
            // GenerateShippingOrderDetails produced.
            foreach (var detailDto in _shippingOrderDetails)
            {
                var detail = WmsAutoMapper.Mapper.Map<ShippingOrderDetailEditDTO, shipping_order_detail>(detailDto);
                baseService.AutoFillModelData(detail);
                _repo.Insert(detail);
            }

            // The process record and its steps are saved after the lines; a step list is required
            // here, since GenerateShippingProcessList always sets one or throws.
            baseService.AutoFillModelData(_shippingOrderProcess);
            _repo.Insert(_shippingOrderProcess);
            foreach (var process in _shippingOrderProcessList)
            {
                baseService.AutoFillModelData(process);
                _repo.Insert(process);
            }

            unitOfWork.DataContext.SaveChanges();
            unitOfWork.Commit(true);
        }

        /// <summary>
        /// 从出库单明细计算汇总信息
        /// </summary>
        private void CalculateTotalFromDetail()
        {
            // With no lines both totals become the sum of an empty set; TOTAL_AMOUNT is taken from
            // the lines as they are, with no recalculation from price.
            _shippingOrder.TOTAL_ORDER_QTY = _shippingOrderDetails.Sum(n => n.ORDER_QTY);
            _shippingOrder.TOTAL_AMOUNT = _shippingOrderDetails.Sum(n => n.TOTAL_AMOUNT);
        }

        /// <summary>
        /// Order status for the new shipping order; stays null unless SetDefStatus is called.
        /// </summary>
        private string _orderStatus;

        /// <summary>
        /// 设置订单状态
        /// </summary>
        /// <param name="orderStatus"></param>
        public void SetDefStatus(string orderStatus)
        {
            // The value is copied to the header and to every line, and it also drives the flow
            // status in GenerateShippingProcess.
            _orderStatus = orderStatus;
        }
        /// <summary>
        /// 转换成出库单单头
        /// </summary>
        private void GenerateShippingOrder()
        {

            // A new header is built on each call, so repeated Create calls start from a clean
            // order.
            _shippingOrder = new ShippingOrderEditDTO();
            // ID comes from GenerateId: a sequence number when IsAutoCreateID is set, otherwise
            // the receipt's own ID.
            _shippingOrder.SHIPPING_ORDER_ID = GenerateId();
            // Order type comes from the matched outbound setting, while source, owner and external
            // IDs are copied from the receipt.
            _shippingOrder.ORDER_TYPE_SC = OpSetting.ORDER_TYPE_SC;
            _shippingOrder.ORDER_FROM_SC = Receipt.RECEIPT_FROM_SC;
            _shippingOrder.ORDER_STATUS_SC = _orderStatus;
            _shippingOrder.ORDER_DATE = DateTime.Now;
            _shippingOrder.OWNER_ID = _receipt.OWNER_ID;
            _shippingOrder.SKU_OWNER_ID = _receipt.SKU_OWNER_ID;
            _shippingOrder.SHIPPING_ORDER_SOURCE_SC = string.Empty;
            _shippingOrder.SHIPPING_STATUS_SC = OrderStatus.New.ToString();
            _shippingOrder.PREALLOCATED_STATUS_SC = OrderStatus.New.ToString();
            _shippingOrder.STOCKUP_STATUS_SC = OrderStatus.New.ToString();
            _shippingOrder.SHIPPING_STATUS_SC = OrderStatus.New.ToString();
            _shippingOrder.EXTERNAL_ORDER_ID = Receipt.EXTERNAL_RECEIPT_ID;
            _shippingOrder.EXTERNAL_ORDER_ID2 = Receipt.EXTERNAL_RECEIPT_ID2;
            // All quantity and amount totals start at zero; only TOTAL_ORDER_QTY and TOTAL_AMOUNT
            // are filled later, from the lines.
            _shippingOrder.TOTAL_ALLOCATED_QTY = 0;
            _shippingOrder.TOTAL_AMOUNT = 0;
            _shippingOrder.TOTAL_CASE_QTY = 0;
            _shippingOrder.TOTAL_GROSS_WGT = 0;
            _shippingOrder.TOTAL_INVOICE_AMOUNT = 0;
            _shippingOrder.TOTAL_NET_WGT = 0;
            _shippingOrder.TOTAL_ORDER_QTY = 0;
            _shippingOrder.TOTAL_ORIGINAL_QTY = 0;
            _shippingOrder.TOTAL_PICKED_QTY = 0;
            _shippingOrder.TOTAL_PREALLOCATED_QTY = 0;
            _shippingOrder.TOTAL_REVIEWED_QTY = 0;
            _shippingOrder.TOTAL_SHIPPED_QTY = 0;
            _shippingOrder.TOTAL_STOCKUP_QTY = 0;
            // Every Y/N flag on a new order starts as "N".
            _shippingOrder.IS_BILLING = "N";
            _shippingOrder.IS_WAVE = "N";
            _shippingOrder.IS_CANCEL = "N";
            _shippingOrder.IS_EDI_SYNC = "N";
            _shippingOrder.IS_EDI_SYNC_T = "N";
            _shippingOrder.IS_INVOICE_PRINT = "N";
            _shippingOrder.IS_RECEIPT_PRINT = "N";
            // Only customer properties whose names start with CUSTOMER_ are passed to Extend, so
            // other customer fields never reach the order.
            if (_customer != null)
            {
                SCM.WMS7.DTO.AutoMapper.Extend(_shippingOrder, _customer, string.Empty, false, null, _customer.GetType().GetPropertyInfosFromCache().Where(n => n.Name.StartsWith("CUSTOMER_")).Select(n => n.Name).ToArray());
            }
            // With IsMappingOrderUDF set, header fields are extended from the receipt edit model
            // using the "SO" and "R" prefixes, so that model must be set.
            if (IsMappingOrderUDF)
            {
                SCM.WMS7.DTO.AutoMapper.Extend(_shippingOrder, _receiptEditDTO, "SO", false, "R");
            }
        }

        /// <summary>
        /// 转换成出库单明细
        /// </summary>
        private void GenerateShippingOrderDetails()
        {
            // The list is rebuilt each call; lineId is decimal because shipping line IDs are
            // decimal here.
            _shippingOrderDetails = new List<ShippingOrderDetailEditDTO>();
            decimal lineId = 1M;
            // Supplied detail edit models take priority; receipt history is used only when none
            // were given.
            if (IsGenerateByDetail)
            {
                foreach (ReceiptDetailEditDTO rd in _receiptDetails)
                {
                    var model = AutoMapperTool.Map<ReceiptDetailEditDTO, ShippingOrderDetailEditDTO>(rd);
                    model.SHIPPING_ORDER_ID = _shippingOrder.SHIPPING_ORDER_ID;
                    model.RECEIPT_LINE_ID = rd.LINE_ID;
                    model.EXTERNAL_ORDER_ID = rd.EXTERNAL_RECEIPT_ID;
                    if (IsAutoCreateID)
                    {
                        model.LINE_ID = lineId++;
                    }
                    else
                    {
                        model.LINE_ID = rd.LINE_ID;
                    }
                    model.ORDER_STATUS_SC = _shippingOrder.ORDER_STATUS_SC;
                    // Order quantity is the line's expected quantity; if RCreate ran first on this
                    // instance, that value has already been converted to base units.
                    model.ORDER_QTY = rd.EXPECTED_QTY;
                    model.ORIGINAL_QTY = model.ORDER_QTY;
                    // Zero or null totals are recomputed as unit value times order quantity, for
                    // example NET_WGT 2 and ORDER_QTY 10 give TOTAL_NET_WGT 20; supplied totals
                    // are kept.
                    model.TOTAL_GROSS_WGT = model.TOTAL_GROSS_WGT.GetValueOrDefault() == 0 ? model.GROSS_WGT * model.ORDER_QTY : model.TOTAL_GROSS_WGT;
                    model.TOTAL_NET_WGT = model.TOTAL_NET_WGT.GetValueOrDefault() == 0 ? model.NET_WGT * model.ORDER_QTY : model.TOTAL_NET_WGT;
                    model.TOTAL_VOLUME = model.TOTAL_VOLUME.GetValueOrDefault() == 0 ? model.VOLUME * model.ORDER_QTY : model.TOTAL_VOLUME;
                    model.RECEIPT_ID = rd.RECEIPT_ID;
                    model.SKU_OWNER_ID = model.SKU_OWNER_ID ?? model.OWNER_ID; //转出库单明细时，补充SKU货主信息为空时的情况
                    // UDFs pass to the line when the flag is set or a name list is given; a null
                    // list passes null as the name filter to Extend.
                    if (IsPassOnUdfDetail || PassOnUdfDetailNames != null)
                    {
                        string[] names = PassOnUdfDetailNames == null ? null : PassOnUdfDetailNames.ToArray();
                        SCM.WMS7.DTO.AutoMapper.Extend(model, rd, "SOD", false, "RD", names);
                    }
                    _shippingOrderDetails.Add(model);
                }
            }
            else
            {
                // History lines are ordered by RECEIVED_QTY, so only what was actually received is
                // shipped.
                foreach (receipt_detail_history rd in ReceiptDetailHistories)
                {
                    var model = AutoMapperTool.Map<receipt_detail_history, ShippingOrderDetailEditDTO>(rd);
                    model.SHIPPING_ORDER_ID = _shippingOrder.SHIPPING_ORDER_ID;
                    if (IsAutoCreateID)
                    {
                        model.LINE_ID = lineId++;
                    }
                    else
                    {
                        // Without auto numbering the line keeps the receipt's line ID taken from
                        // the history row.
                        model.LINE_ID = rd.RECEIPT_LINE_ID;
                    }
                    model.ORDER_STATUS_SC = _shippingOrder.ORDER_STATUS_SC;
                    model.ORDER_QTY = rd.RECEIVED_QTY;
                    model.ORIGINAL_QTY = model.ORDER_QTY;
                    model.TOTAL_GROSS_WGT = model.TOTAL_GROSS_WGT.GetValueOrDefault() == 0 ? model.GROSS_WGT * model.ORDER_QTY : model.TOTAL_GROSS_WGT;
                    model.TOTAL_NET_WGT = model.TOTAL_NET_WGT.GetValueOrDefault() == 0 ? model.NET_WGT * model.ORDER_QTY : model.TOTAL_NET_WGT;
                    model.TOTAL_VOLUME = model.TOTAL_VOLUME.GetValueOrDefault() == 0 ? model.VOLUME * model.ORDER_QTY : model.TOTAL_VOLUME;
                    model.RECEIPT_ID = rd.RECEIPT_ID;
                    // Same UDF rule as the detail branch, using the "RDH" source prefix; this
                    // branch does not fill a missing SKU_OWNER_ID.
                    if (IsPassOnUdfDetail || PassOnUdfDetailNames != null)
                    {
                        string[] names = PassOnUdfDetailNames == null ? null : PassOnUdfDetailNames.ToArray();
                        SCM.WMS7.DTO.AutoMapper.Extend(model, rd, "SOD", false, "RDH", names);
                    }
                    _shippingOrderDetails.Add(model);
                }
            }
        }

        /// <summary>
        /// 如果有回告明细，则指明需要根据明细数据计算出库
        /// </summary>
        private bool IsGenerateByDetail
        {
            get
            {
                // A null or empty detail list both select the history branch.
                return _receiptDetails != null && _receiptDetails.Count > 0;
            }
        }


        /// <summary>
        /// 生成出库单处理流程
        /// </summary>
        /// <returns></returns>
        private void GenerateShippingProcessList()
        {
            //获取翻译
            var sysCodes = CommonMethod.GetSysCodeDictonary("ExecuteRpStep", _unity);

            // Mirrors the receipt step generation: owner outbound steps in SEQ_NO order, filtered
            // to allProcess codes, with the New step stamped complete.
            _shippingOrderProcessList = new List<shipping_process_list>();
            var shippingProcessSettings = _repo.GetByQuery<owner_op_setting_list>(d => d.OOPS_GUID == OpSetting.OOPS_GUID, true, true).OrderBy(o => o.SEQ_NO).ToList();

            // An empty step list for the outbound type aborts Create before anything is saved.
            if (shippingProcessSettings.Count == 0)
            {
                //货主{0}出库类型:{1}流程方案维护有误
                throw new BusinessException(C.R("Processor_000053") + OpSetting.OWNER_ID + "," + C.R("ORDER_TYPE_SC") + ":" + OpSetting.ORDER_TYPE_SC + C.R("Processor_000054"));
            }
            foreach (var shippingProcessSetting in shippingProcessSettings)
            {
                // Step codes outside allProcess are skipped without error.
                if (allProcess.Contains(shippingProcessSetting.EXECUTE_STEP_SC))
                {
                    var timeStamp = new shipping_process_list
                    {
                        GUID = CommonMethod.GenerateGUID(),
                        ORDER_ID = _shippingOrder.SHIPPING_ORDER_ID,
                        SEQ_NO = shippingProcessSetting.SEQ_NO,
                        EXECUTE_OPSTEP_SC = shippingProcessSetting.EXECUTE_STEP_SC,
                        EXECUTE_OPSTEP_DESCR = shippingProcessSetting.EXECUTE_STEP_DESCR,
                        PROCESS_STATUS = ProcessStatus.New
                    };

                    // A system-code translation, when present, replaces the configured
                    // description.
                    if (sysCodes.ContainsKey(shippingProcessSetting.EXECUTE_STEP_SC.ToString()))
                    {
                        timeStamp.EXECUTE_OPSTEP_DESCR = sysCodes[shippingProcessSetting.EXECUTE_STEP_SC.ToString()];
                    }

                    // Only the step equal to OrderStatus.New is marked complete, with start and
                    // end set to the current time.
                    if (timeStamp.EXECUTE_OPSTEP_SC == OrderStatus.New)
                    {
                        timeStamp.EXECUTE_B_DATE = DateTime.Now;
                        timeStamp.EXECUTE_E_DATE = DateTime.Now;
                        timeStamp.PROCESS_STATUS = ProcessStatus.Complete;
                    }

                    _shippingOrderProcessList.Add(timeStamp);

                }

            }
        }

        /// <summary>
        /// 生成出库单处理进度
        /// </summary>
        /// <returns></returns>
        private void GenerateShippingProcess()
        {
            // Stage flags are copied from the matched outbound setting; the flow text is then
            // derived from the order status and the generated steps with the "OT" direction.
            _shippingOrderProcess = new shipping_process()
            {
                ORDER_ID = _shippingOrder.SHIPPING_ORDER_ID,
                OOPS_GUID = OpSetting.OOPS_GUID,
                IS_ORDER_HANDOVER = OpSetting.IS_HANDOVER,
                IS_ORDER_LOADING = OpSetting.IS_LOADING,
                IS_ORDER_REVIEW = OpSetting.IS_REVIEW,
                IS_ORDER_STOCKUP = OpSetting.IS_STOCKUP,
                IS_ORDER_WAVE = OpSetting.IS_WAVE,
                IS_ORDER_WEIGHT = OpSetting.IS_WEIGHT,
            };


            // Needs _shippingOrderProcessList from the previous step, so
            // GenerateShippingProcessList must run first.
            _shippingOrderProcess.ORDER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(_shippingOrder.SHIPPING_ORDER_ID, _shippingOrder.ORDER_STATUS_SC, _shippingOrderProcessList, "OT", true);
        }

        #endregion

        #region 查询实体

        /// <summary>
        /// 检查入库单存在
        /// </summary>
        private void CheckReceiptExist()
        {
            // Reading Receipt does not load anything, so this fails whenever no receipt has been
            // set on this instance.
            if (Receipt == null)
            {
                //入库单不存在
                throw new BusinessException(C.R("Processor_000059") + ":" + _receiptId);
            }
        }

        /// <summary>
        /// 检查入库单状态
        /// </summary>
        private void CheckReceiptStatus()
        {
            // A null restriction list turns the check off; otherwise the receipt status must be
            // one of the listed codes.
            if (RestrictReceiptStatus != null && !RestrictReceiptStatus.Contains(Receipt.RECEIPT_STATUS_SC))
            {
                //入库单状态必须是:{0}
                SysCodeSetting sysCode = new SysCodeSetting(SysCodeSetting.RECEIPT_STATUS, _unity);
                // The message names every allowed status using the receipt status system codes.
                throw new BusinessException(string.Format(C.R("Processor_000060"), string.Join(",", RestrictReceiptStatus.Select(n => sysCode.GetDetailName(n.ToString())))));
            }
        }

        /// <summary>
        /// 检查入库类型和出库类型
        /// </summary>
        private void CheckOrderTypeMatch()
        {
            // A null here means no owner outbound setting has an ORDER_TYPE_SC equal to the
            // receipt type and none was supplied through SetOpSetting.
            if (OpSetting == null)
            {
                //未查询到匹配的入出库类型
                throw new BusinessException(C.R("Processor_000061"));
            }
        }

        #endregion

        #region 其他操作

        private string GenerateId()
        {
            // The same IsAutoCreateID flag also switches line numbering in
            // GenerateShippingOrderDetails.
            if (IsAutoCreateID)
            {
                var owner = _cacheOwner.GetOwner(Receipt.OWNER_ID);

                // The ID is the owner's ASN_ALPHA_PREFIX followed by the next SHIPPING_ORDER
                // number for this warehouse; with no owner found the prefix is empty.
                return string.Format("{0}{1}", owner == null ? string.Empty : owner.ASN_ALPHA_PREFIX, NextNumGenService.GetInstance().GenNextNumStr("SHIPPING_ORDER", _whModel));
            }
            else
            {
                // Without auto creation the shipping order reuses the receipt ID.
                return Receipt.RECEIPT_ID;
            }

        }

        public string GenerateRId()
        {
            // Receipt IDs are always generated, from the owner's ASN_ALPHA_PREFIX and the next
            // RECEIPT number for this warehouse; an unknown owner gives an unprefixed number.
            var owner = _cacheOwner.GetOwner(_receiptEditDTO.OWNER_ID);

            return string.Format("{0}{1}", owner == null ? string.Empty : owner.ASN_ALPHA_PREFIX, NextNumGenService.GetInstance().GenNextNumStr("RECEIPT", _whModel));

        }
        #endregion
    }
}
