/*
 * Builds a difference shipping order and difference receipts from one shipped order. A line counts
 * when its shipped quantity is larger than the MES quantity recorded in its SOD_UDF30, and each
 * new line carries the shortfall. The caller loads the source with SetDiffOrderData, passes the
 * owner and the order's pick rows through SetOwner and ShippingPick, then calls Create. Create
 * filters the difference lines and runs Execute, which builds one shipping order and one receipt
 * per vendor through the Generate* helpers. Execute then sets SO_UDF4 "Y" on the source udf and
 * commits the unit of work. All steps share the source rows held in fields, so the calls must run
 * in this order on one instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Applications.TMS7.Bulid;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WebUI.Context;
using Quantum.FrameWorkCore.Core.Common;
using SCM.WMS7.DTO.Search;
using SCM.WMS7.Service.Order.PickMode;
using SCM.RoleManage.DTO;
using SCM.WMS7.Service.Order.PickMode.PickModeFactory;
using SCM.WMS7.Service.Order.PickMode.PickModeInterfaces;
using SCM.WMS7.DTO.List;
using SCM.WMS7.Service.Common;
using Newtonsoft.Json;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.Applications.WMS7;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common.Cache;
using Quantum.Framework;
using SCM.WMS7.DTO.View;
using SCM.WMS7.DTO.ExportFlow;
using SCM.WMS7.Service.ExportFlow;
using Quantum.FrameWorkCore;
using SCM.Contract.Configration;
using Quantum.Framework.Processes.BaseProcess.ProcessFactory;
using SCM.WMS7.DTO.Dictionary;
using SCM.WMS7.Service.Warning.Push;
using SCM.WMS7.Service.AccountMove.Move;
using SCM.WMS7.DTO.Edit;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen
{
    public partial class SolnoRenDiffOrderService : BaseService
    {
        #region PrivateField
        /// <summary>
        /// Work context from which the repository, unit of work, cached order data and system code
        /// lookups are resolved.
        /// </summary>
        private IWmsWorkContext _unity = null;
        /// <summary>
        /// Repository used for every read of receipts and settings and for every insert of the new
        /// documents.
        /// </summary>
        private CrudRepositoryBase _repo = null;
        #endregion
        /// <summary>
        /// Bundle returned by GenerateShippingOrderDetail, so CreateOrder can insert the header
        /// together with its lines, lots and udfs.
        /// </summary>
        public class ShippingOrderDetails
        {
            public List<shipping_order_detail> details { get; set; }
            public List<shipping_detail_lot> detailLots { get; set; }
            public List<shipping_detail_udf> detailUdfs { get; set; }
            public shipping_order order { get; set; }
        }
        /// <summary>
        /// Matching bundle for a receipt, returned by GenerateReceiptDetail and inserted by
        /// BulidReceipt.
        /// </summary>
        public class ReceiptDetails
        {
            public List<receipt_detail> details { get; set; }
            public List<receipt_detail_lot> detailLots { get; set; }
            public List<receipt_detail_udf> detailUdfs { get; set; }
            public receipt order { get; set; }
        }
        /// <summary>
        /// Points to this instance, so the AutoFillModelData calls go to the method inherited from
        /// BaseService.
        /// </summary>
        private BaseService baseService = null;
        /// <summary>
        /// Committed once, at the end of Execute.
        /// </summary>
        private UnitOfWork<scmwmsContext> _unitOfWork = null;
        /// <summary>
        /// Source shipping order loaded by SetDiffOrderData; its number and external ids are copied
        /// into both new documents.
        /// </summary>
        private shipping_order order = null;
        /// <summary>
        /// Every line of the source order; CheckOrderDetail selects the difference lines from it.
        /// </summary>
        private List<shipping_order_detail> alldetails = null;
        //拣货单明细
        private List<v_shipping_pick_list> picks = null;
        /// <summary>
        /// The vendor group of difference lines covered by the receipt being built; CreateReceipt
        /// sets it before each BulidReceipt.
        /// </summary>
        private List<shipping_order_detail> currentdetails = null;
        //存在差异的出库单明细
        private List<shipping_order_detail> details = new List<shipping_order_detail>();
        /// <summary>
        /// Lot and udf rows of the source lines, matched to a line by LINE_ID; the udf's SOD_UDF30
        /// holds the MES quantity.
        /// </summary>
        private List<shipping_detail_lot> detailLots = null;
        private List<shipping_detail_udf> detailUdfs = null;
        private shipping_process orderProcess = null;
        /// <summary>
        /// Process steps of the source order; GenerateShippingProcessList rewrites these same
        /// objects for the new order.
        /// </summary>
        private List<shipping_process_list> process = null;
        /// <summary>
        /// Source partner, transport and udf, mapped into the new shipping order; udf.SO_UDF4 also
        /// marks whether a difference order was already built.
        /// </summary>
        private shipping_trade_partner parter = null;
        private shipping_transport transport = null;
        private shipping_udf udf = null;
        /// <summary>
        /// Source receipt rows for the current vendor group; each SetReceiptData call replaces
        /// them.
        /// </summary>
        private receipt receipt = null;
        private receipt_trade_partner receiptpartner = null;
        private receipt_transport receipttransport = null;
        private receipt_udf receiptudf = null;
        private receipt_arrival arrival = null;
        //当前登录人所属仓库信息
        private WHConfigQueryDTO wh = null;
        /// <summary>
        /// Owner set through SetOwner; its ASN_ALPHA_PREFIX prefixes both new numbers, and no
        /// prefix is used while it is null.
        /// </summary>
        private owner owner = null;
        /// <summary>
        /// Number of the new shipping order, set by Execute.
        /// </summary>
        public string DiffOrderID = null;
        /// <summary>
        /// Numbers of the new receipts, joined with commas when the difference lines span several
        /// vendors, e.g. "R1,R2".
        /// </summary>
        public string DiffReceiptID = null;
        public SolnoRenDiffOrderService(IWmsWorkContext unity)
        {
            _unity = unity;
            _repo = unity.Resolve<CrudRepositoryBase>();
            _unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            baseService = this;
            // The warehouse is passed to the number generator for both new documents.
            wh = CommonMethod.GetWh(unity);
        }

        /// <summary>
        /// Loads the source order with its lines, lots, udfs, process, partner, transport and udf
        /// (CacheShippingOrderRelatedData), drops the difference lines of an earlier order, and rejects an
        /// order that is missing or whose difference order was already made.
        /// </summary>
        public void SetDiffOrderData(string orderId)
        {
            var relatedData = _unity.Resolve<CacheShippingOrderRelatedData>();
            // The id is registered first; the order is then read back and checked for null before
            // any other getter result is used.
            relatedData.Register(orderId);
            CheckOrderExist(relatedData);
            order = relatedData.GetOrder();
            alldetails = relatedData.GetDetails();
            detailLots = relatedData.GetDetailLots();
            detailUdfs = relatedData.GetDetailUdfs();
            orderProcess = relatedData.GetOrderProcess();
            process = relatedData.GetAllProcess();
            parter = relatedData.GetParter();
            transport = relatedData.GetTransport();
            udf = relatedData.GetUdf();
            // Resets the difference lines so that lines from an earlier order on this instance do
            // not carry over; CheckOrderDetail only appends.
            details = new List<shipping_order_detail>();
            // Runs after the loads above because it reads both udf and order.
            CheckOrderUDF4();
        }

        /// <summary>The source receipt and its partner, transport, udf and arrival rows (by RECEIPT_ID).</summary>
        private void SetReceiptData(string receiptId)
        {
            // Each related row is fetched with the receipt id as its key.
            receipt = _repo.GetByID<receipt>(receiptId);
            receiptpartner = _repo.GetByID<receipt_trade_partner>(receiptId);
            receipttransport = _repo.GetByID<receipt_transport>(receiptId);
            receiptudf = _repo.GetByID<receipt_udf>(receiptId);
            arrival = _repo.GetByID<receipt_arrival>(receiptId);
        }

        /// <summary>The owner's receipt process setting for the receipt type (as InboundFunction reads it by owner and type).</summary>
        private owner_rp_setting GetRpSetting(string ownerId, string receiptTypeSc)
        {
            // Only the first match is used; when there is none, the build stops with a business
            // error that names the owner and the receipt type.
            var setting = _repo.GetByQuery<owner_rp_setting>(q => q.OWNER_ID == ownerId && q.RECEIPT_TYPE_SC == receiptTypeSc, true).FirstOrDefault();
            if (setting == null)
            {
                throw new BusinessException("货主".R() + ownerId + "," + "RECEIPT_TYPE_SC".R() + ":" + receiptTypeSc + "流程设置有误,重新保存设置".R());
            }
            return setting;
        }

        /// <summary>The owner's shipping process setting for the order type.</summary>
        private owner_op_setting GetOptionSettting(string ownerId, string orderTypeSc)
        {
            // Only the first match is used; when there is none, the build stops with a business
            // error that names the owner and the order type.
            var setting = _repo.GetByQuery<owner_op_setting>(q => q.OWNER_ID == ownerId && q.ORDER_TYPE_SC == orderTypeSc, true).FirstOrDefault();
            if (setting == null)
            {
                throw new BusinessException("货主".R() + ownerId + "," + "ORDER_TYPE_SC".R() + ":" + orderTypeSc + "流程设置有误,重新保存设置".R());
            }
            return setting;
        }

        private void CheckOrderUDF4()
        {
            // UpdateOrderUDF4 writes "Y" after a build, so a second build for the same order is
            // refused here.
            if (udf.SO_UDF4 == "Y")
            {
                // Looks for the earlier difference order: it shares the source external ids, and
                // its SO_REMARK, set in GetShippingorderEditDTO, contains the source order number.
                var noSearch = _repo.GetQueryableByQuery<v_shipping_list>(x => x.EXTERNAL_ORDER_ID == order.EXTERNAL_ORDER_ID && x.EXTERNAL_ORDER_ID2 == order.EXTERNAL_ORDER_ID2, true);
                var no = noSearch.FirstOrDefault(x => x.SO_REMARK.Contains(udf.SHIPPING_ORDER_ID));
                // When no such order is found, the message carries an empty number; the build is
                // refused either way.
                throw new BusinessException("已生成单号 ：" + no?.SHIPPING_ORDER_ID + "。不能再生成。");
            }
        }
        private void UpdateOrderUDF4()
        {
            // Sets the flag on the loaded source udf object; Execute calls this after both
            // documents are built and before the commit.
            udf.SO_UDF4 = "Y";
        }

        public void SetOwner(owner ow)
        {
            this.owner = ow;
        }
        /// <summary>
        /// Pick rows of the source order; CreateReceipt finds each vendor group's source receipt
        /// through their RECEIPT_ID.
        /// </summary>
        public void ShippingPick(List<v_shipping_pick_list> orderPicks)
        {
            this.picks = orderPicks;
        }

        private void CheckOrderExist(CacheShippingOrderRelatedData shippingReatedData)
        {
            if (shippingReatedData.GetOrder() == null)
            {
                throw new BusinessException(string.Format("{0}[{1}]不存在或已删除".R(), "SHIPPING_ORDER_ID".R(), shippingReatedData.OrderId));
            }
        }
        /// <summary>
        /// 创建出库入库单据和相关信息
        /// </summary>
        public void Create()
        {
            // The filter must run first, because Execute builds only from the lines that it
            // collects.
            CheckOrderDetail();
            Execute();
        }
        /// <summary>
        /// 筛选存在差异的出库单明细
        /// </summary>
        public void CheckOrderDetail()
        {
            //出库明细行的出库数量不等于mes rf领取的数量 筛选出来 需要生产差异单
            //UDF30记录MES扫描数量 （出库妙想行数量-UDF30 获取差异数量）
            foreach (var item in alldetails)
            {
                // Matches the line's udf by LINE_ID; a line with no udf, or with an empty or
                // non-numeric SOD_UDF30, is skipped.
                var upd = detailUdfs.Where(a => a.LINE_ID == item.LINE_ID).FirstOrDefault();
                var UDF30 = upd?.SOD_UDF30;
                decimal mesQty = 0;
                if (!string.IsNullOrEmpty(UDF30) && decimal.TryParse(UDF30, out mesQty))
                {
                    // Example: SHIPPED_QTY 10 with SOD_UDF30 "7" keeps the line, which later
                    // yields a difference of 3; "10" or "12" does not keep it.
                    decimal _qty = Convert.ToDecimal(UDF30);
                    if (_qty < item.SHIPPED_QTY)
                    {
                        details.Add(item);
                    }
                }
            }
            // Throws a plain Exception, not a BusinessException, when no line differs.
            if (details.Count() == 0)
            {
                throw new Exception("订单号为:" + order.SHIPPING_ORDER_ID + "的订单:生成差异单失败，发货数量与MES签收数量不存在差异");
            }

        }
        /// <summary>
        /// 执行生成
        /// </summary>
        public void Execute()
        {
            // The shipping order is built first, then the receipts, then the flag is set; because
            // UpdateOrderUDF4 runs after CreateOrder, the udf mapped into the new order still
            // holds its loaded values.
            DiffOrderID = CreateOrder();
            DiffReceiptID = CreateReceipt();
            UpdateOrderUDF4();
            // Nothing built above is committed before this call; an exception earlier in Execute
            // means the commit is never reached.
            _unitOfWork.Commit(true);
        }
        /// <summary>
        /// 创建入库单
        /// </summary>
        public string CreateReceipt()
        {
            //根据PICK列表单筛选入库单号 多入库单入库在一个出库单中  然后根据入库单号筛选入库单
            //根据差异数量构建入库单数据以及入库信息
            List<string> revecipts = new List<string>();
            //按VENDOR货主分单
            //按VENDOR ID生成入库单
            //因为是发货后才点击确认  所以可以以出库数量和入库数量进行比较生成差异单
            foreach (var item in from x in details group x by x.VENDOR_ID)
            {
                // LINE_IDs of this vendor's difference lines, used to find their picks.
                List<decimal> lineIds = item.ToList().Select(a => a.LINE_ID).Distinct().ToList();
                // Takes the first pick of these lines that names a receipt, so when one vendor's
                // lines were picked from several receipts, only one of them becomes the source.
                var receiptID = picks.Where(a => lineIds.Contains((decimal)a.ORDER_LINE_ID) && !string.IsNullOrEmpty(a.RECEIPT_ID))?.FirstOrDefault()?.RECEIPT_ID;
                // A vendor group whose picks carry no receipt id stops the whole build.
                if (string.IsNullOrEmpty(receiptID))
                {
                    throw new Exception("订单号为:" + order.SHIPPING_ORDER_ID + "的订单分配信息入库单号未找到,请检查");
                }
                // Must be set before SetReceiptData and BulidReceipt, because both read the fields
                // for this group.
                currentdetails = item.ToList();
                SetReceiptData(receiptID);
                revecipts.Add(this.BulidReceipt());
            }
            // Example: difference lines of vendors A, A and B give two receipts and a result such
            // as "R1,R2".
            return string.Join<string>(',', revecipts);
        }

        public ReceiptEditDTO GetReceiptEditDTO()
        {
            ReceiptEditDTO dto = new ReceiptEditDTO();
            // The four source rows are mapped onto one dto in turn, and the assignments below
            // override what they set. The new number is the owner's ASN prefix, or none without an
            // owner, followed by the next RECEIPT number for the warehouse.
            WmsAutoMapper.Mapper.Map(arrival, dto);
            WmsAutoMapper.Mapper.Map(receiptpartner, dto);
            WmsAutoMapper.Mapper.Map(receipttransport, dto);
            WmsAutoMapper.Mapper.Map(receiptudf, dto);
            //入库单号
            dto.RECEIPT_ID = (owner != null ? owner.ASN_ALPHA_PREFIX : String.Empty)
                 + NextNumGenService.GetInstance().GenNextNumStr("RECEIPT", wh);
            dto.RECEIPT_FROM_SC = "FromManual";
            dto.RECEIPT_TYPE_SC = "CERK01";//生产入库
            dto.RECEIPT_STATUS_SC = OrderStatus.New.ToString();

            // Owner, SKU owner, PO and arrival date come from the source receipt; the external ids
            // come from the source shipping order.
            dto.OWNER_ID = receipt.OWNER_ID;
            dto.EXTERNAL_RECEIPT_ID = order.EXTERNAL_ORDER_ID;
            dto.EXTERNAL_RECEIPT_ID2 = order.EXTERNAL_ORDER_ID2;
            dto.SKU_OWNER_ID = receipt.SKU_OWNER_ID;
            // Vendor comes from the first line of the current group; every line of the group
            // shares it, since CreateReceipt groups by VENDOR_ID.
            dto.VENDOR_ID = currentdetails.FirstOrDefault()?.VENDOR_ID;
            dto.VENDOR_NAME = currentdetails.FirstOrDefault()?.VENDOR_NAME;
            dto.PO_ID = receipt.PO_ID;
            dto.ACTUAL_ARRIVAL_DATE = receipt.ACTUAL_ARRIVAL_DATE;
            // The remark records the source shipping order number.
            dto.R_REMARK = "差异生成入库单-" + order.SHIPPING_ORDER_ID;
            return dto;
        }
        public string BulidReceipt()
        {
            // Every header model is copied from this one dto, then auto-filled and null-converted.
            ReceiptEditDTO receiptEdit = GetReceiptEditDTO();

            receipt receiptModel = new receipt();
            WmsAutoMapper.Mapper.Map(receiptEdit, receiptModel);
            baseService.AutoFillModelData(receiptModel);
            receiptModel.ConvertNULL(true);
            receiptModel.CREATED_DATE = DateTime.Now;//创建日期同步覆盖

            receipt_arrival arrivalModel = new receipt_arrival();
            WmsAutoMapper.Mapper.Map(receiptEdit, arrivalModel);
            baseService.AutoFillModelData(arrivalModel);
            arrivalModel.ConvertNULL(true);

            receipt_trade_partner parterModel = new receipt_trade_partner();
            WmsAutoMapper.Mapper.Map(receiptEdit, parterModel);
            baseService.AutoFillModelData(parterModel);
            parterModel.ConvertNULL(true);

            receipt_transport transportModel = new receipt_transport();
            WmsAutoMapper.Mapper.Map(receiptEdit, transportModel);
            baseService.AutoFillModelData(transportModel);
            transportModel.ConvertNULL(true);

            receipt_udf udfModel = new receipt_udf();
            WmsAutoMapper.Mapper.Map(receiptEdit, udfModel);
            baseService.AutoFillModelData(udfModel);
            udfModel.ConvertNULL(true);

            // Details are generated from the header, which also fills in its totals, so this runs
            // before the header is inserted.
            var model = GenerateReceiptDetail(receiptModel);
            _repo.Insert(model.order);
            _repo.Insert(arrivalModel);
            _repo.Insert(parterModel);
            _repo.Insert(transportModel);
            _repo.Insert(udfModel);
            //第二步，执行流程
            var process = GenerateReceiptProcessList(receiptModel);
            var processModel = GenerateReceiptProcess(receiptModel, process);
            _repo.Insert(processModel);
            //如果有流程明细
            if (process.Any())
            {
                _repo.BatchInsert(process.ToArray());
            }
            // Lines, lots and udfs are queued after the header and process rows; the commit waits
            // until Execute.
            _repo.BatchInsert(model.details.ToArray());
            _repo.BatchInsert(model.detailLots.ToArray());
            _repo.BatchInsert(model.detailUdfs.ToArray());
            return model.order.RECEIPT_ID;

        }

        #region 单据转换
        public ReceiptDetailEditDTO GetReceiptDetailEditDTO(receipt rd, shipping_order_detail ord, shipping_detail_lot detailLot, decimal lineId, decimal diffQty)
        {
            ReceiptDetailEditDTO dto = new ReceiptDetailEditDTO();
            // Lot fields are mapped first; the assignments below set identity, SKU, pack and
            // vendor from the shipping line and the receipt header.
            WmsAutoMapper.Mapper.Map(detailLot, dto);
            dto.RECEIPT_ID = rd.RECEIPT_ID;
            dto.LINE_ID = lineId;
            dto.EXTERNAL_RECEIPT_ID = ord.EXTERNAL_ORDER_ID;
            dto.EXTERNAL_LINE_ID = ord.EXTERNAL_LINE_ID;
            // The shipping line's SO ids fill the receipt line's PO ids.
            dto.PO_ID = ord.SO_ID;
            dto.PO_LINE_ID = ord.SO_LINE_ID;
            dto.OWNER_ID = ord.OWNER_ID;
            dto.SKU_ID = ord.SKU_ID;
            dto.SKU_NAME = ord.SKU_NAME;
            dto.PACK_ID = ord.PACK_ID;
            dto.PACK_QTY = ord.PACK_QTY;
            dto.UOM_ID = ord.UOM_ID;
            dto.EA_UOM_ID = ord.EA_UOM_ID;
            // Vendor comes from the receipt header, which took it from the group's first line.
            dto.VENDOR_ID = rd.VENDOR_ID;
            dto.VENDOR_NAME = rd.VENDOR_NAME;
            dto.RECEIPT_STATUS_SC = "10";
            // Expected and original quantities are the difference, not the shipped quantity.
            dto.EXPECTED_QTY = diffQty;
            dto.ORIGINAL_QTY = diffQty;
            // Totals scale the unit values by the difference, e.g. GROSS_WGT 2.5 × 3 = 7.5; a
            // missing UNIT_PRICE counts as 0.
            dto.TOTAL_GROSS_WGT = (ord.GROSS_WGT * diffQty);
            dto.TOTAL_NET_WGT = (ord.NET_WGT * diffQty);
            dto.TOTAL_VOLUME = (ord.VOLUME * diffQty);
            dto.TOTAL_AMOUNT = ((ord.UNIT_PRICE ?? 0) * diffQty);
            return dto;
        }

        /// <summary>
        /// 生成入库单明细行
        /// </summary>
        /// <param name="receiptModel"></param>
        /// <returns></returns>
        public ReceiptDetails GenerateReceiptDetail(receipt receiptModel)
        {
            ReceiptDetails model = new ReceiptDetails();

            // These locals shadow the fields of the same name; the source lots and udfs are
            // reached through this.
            List<receipt_detail> details = new List<receipt_detail>();

            List<receipt_detail_lot> detailLots = new List<receipt_detail_lot>();

            List<receipt_detail_udf> detailUdfs = new List<receipt_detail_udf>();
            // Line numbers restart at 1 for each receipt, independent of the source LINE_IDs.
            decimal lineId = 1;
            //与已经拣货的订单详细一致 因为要获取日期信息等 
            foreach (var item in this.currentdetails)
            {
                //MES 的接货数量
                var UDF30 = this.detailUdfs.Where(a => a.LINE_ID == item.LINE_ID)?.FirstOrDefault()?.SOD_UDF30;
                // First throws when a source line has no lot row, which aborts the build.
                var detailLot = this.detailLots.Where(a => a.LINE_ID == item.LINE_ID).First();
                //差异发货单按照MES接单数量生成出库单  出货数量-MES接收数量=入库单差异数量
                receipt_detail details1 = new receipt_detail();
                // Example: SHIPPED_QTY 10 with SOD_UDF30 "7" gives 3; only lines whose SOD_UDF30
                // was parsed in CheckOrderDetail reach this point.
                decimal diffQty = ((decimal)item.SHIPPED_QTY) - Convert.ToDecimal(UDF30);
                ReceiptDetailEditDTO recDetailEdit = GetReceiptDetailEditDTO(receiptModel, item, detailLot, lineId, diffQty);
                WmsAutoMapper.Mapper.Map(recDetailEdit, details1);
                baseService.AutoFillModelData(details1);
                details1.ConvertNULL(true);
                details1.CREATED_DATE = DateTime.Now;
                details.Add(details1);
                receipt_detail_udf detailUdf = new receipt_detail_udf();
                WmsAutoMapper.Mapper.Map(recDetailEdit, detailUdf);
                baseService.AutoFillModelData(detailUdf);
                detailUdf.ConvertNULL(true);
                // Keeps the source shipping LINE_ID so that the receipt line can be traced back to
                // it.
                detailUdf.RD_UDF3 = item.LINE_ID.ToString();//差异出库入库单的出库单明细ID
                detailUdfs.Add(detailUdf);
                receipt_detail_lot detailLot1 = new receipt_detail_lot();
                WmsAutoMapper.Mapper.Map(recDetailEdit, detailLot1);
                baseService.AutoFillModelData(detailLot1);
                detailLot1.ConvertNULL(true);
                detailLots.Add(detailLot1);
                lineId++;
            }

            // Overwrites the date already set in BulidReceipt.
            receiptModel.CREATED_DATE = DateTime.Now;//创建日期同步覆盖

            #region 总信息
            // Header totals are sums over the new lines; SKU_COUNT counts distinct SKUs, so two
            // lines of one SKU count once.
            receiptModel.TOTAL_AMOUNT = details.Sum(s => s.TOTAL_AMOUNT);
            receiptModel.TOTAL_EXPECTED_QTY = details.Sum(s => s.EXPECTED_QTY);
            receiptModel.TOTAL_GROSS_WGT = details.Sum(s => s.TOTAL_GROSS_WGT);
            receiptModel.TOTAL_VOLUME = details.Sum(s => s.TOTAL_VOLUME);
            receiptModel.TOTAL_NET_WGT = details.Sum(s => s.TOTAL_NET_WGT);
            receiptModel.SKU_COUNT = details.Select(a => a.SKU_ID).Distinct().Count();
            #endregion

            model.details = details;
            model.detailLots = detailLots;
            model.detailUdfs = detailUdfs;
            model.order = receiptModel;

            return model;
        }
        /// <summary>
        /// 生成入库单操作流程
        /// </summary>
        /// <returns></returns>
        public List<receipt_process_list> GenerateReceiptProcessList(receipt receiptModel)
        {
            // Setting found by the new receipt's owner and its CERK01 type.
            var op_setting = GetRpSetting(receiptModel.OWNER_ID, receiptModel.RECEIPT_TYPE_SC);
            // Map of step codes to descriptions, used to replace the configured step descriptions.
            var dict = CommonMethod.GetSysCodeDictonary("ExecuteOpStep", _unity, null);
            List<receipt_process_list> list = new List<receipt_process_list>();
            // Steps are ordered by SEQ_NO so the process rows follow the configured sequence; a
            // setting with no steps stops the build.
            var setting = _repo.GetByQuery<owner_rp_setting_list>(d => d.ORPS_GUID == op_setting.ORPS_GUID, true, true).OrderBy(o => o.SEQ_NO).ToList();
            if (setting.Count == 0)
            {
                throw new BusinessException("货主".R() + op_setting.OWNER_ID + "," + "RECEIPT_TYPE_SC".R() + ":" + op_setting.RECEIPT_TYPE_SC + "流程设置有误,重新保存设置".R());
            }
            foreach (var item in setting)
            {
                receipt_process_list model = new receipt_process_list()
                {
                    GUID = CommonMethod.GenerateGUID(),
                    RECEIPT_ID = receiptModel.RECEIPT_ID,
                    SEQ_NO = item.SEQ_NO,
                    EXECUTE_RPSTEP_SC = item.EXECUTE_STEP_SC,
                    EXECUTE_RPSTEP_DESCR = item.EXECUTE_STEP_DESCR,
                    PROCESS_STATUS = ProcessStatus.New,//初始化
                };
                // The description from the dictionary wins when the code is present; otherwise the
                // setting's own description stays.
                if(dict.ContainsKey(item.EXECUTE_STEP_SC.ToString()))
                {
                    model.EXECUTE_RPSTEP_DESCR = dict[item.EXECUTE_STEP_SC.ToString()];
                }
                // The New step gets the current time as both begin and end and is marked complete,
                // so the receipt starts past creation.
                if (model.EXECUTE_RPSTEP_SC == OrderStatus.New)//ord将新建设为当前操作环节直接完成
                {
                    model.EXECUTE_B_DATE = DateTime.Now;
                    model.EXECUTE_E_DATE = DateTime.Now;
                    model.PROCESS_STATUS = ProcessStatus.Complete;
                }
                list.Add(model);
            }
            return list;
        }
        /// <summary>
        /// 生成入库单操作实时节点
        /// </summary>
        /// <returns></returns>
        public receipt_process GenerateReceiptProcess(receipt receiptModel, List<receipt_process_list> processList)
        {
            // Reads the setting again with the same owner and type as the process list.
            var op_setting = GetRpSetting(receiptModel.OWNER_ID, receiptModel.RECEIPT_TYPE_SC);
            // The flags copied from the setting decide which steps apply; the operation flow is
            // computed from the process rows with the "IN" direction.
            receipt_process processModel = new receipt_process()
            {
                RECEIPT_ID = receiptModel.RECEIPT_ID,
                ORPS_GUID = op_setting.ORPS_GUID,
                IS_RECEIPT_ARRIVAL = op_setting.IS_ARRIVAL,//结束条件
                IS_RECEIPT_PALLETIZED = op_setting.IS_PALLETIZED,
                IS_RECEIPT_PREQC = op_setting.IS_PREQC,
                IS_RECEIPT_PUTAWAY = op_setting.IS_PUTAWAY,
                IS_RECEIPT_QC = op_setting.IS_QC,
                IS_RECEIPT_PTQC = op_setting.IS_PTQC,
                RECEIPT_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(receiptModel.RECEIPT_ID, op_setting.RECEIPT_OPERATION_FLOW, processList, "IN", true)
            };
            return processModel;
        }
        #endregion
        #region 创建差异出库单
        #region 单据转换
        public ShippingOrderEditDTO GetShippingorderEditDTO()
        {
            ShippingOrderEditDTO dto = new ShippingOrderEditDTO();
            // Source partner, transport and udf are mapped in that order, and the assignments
            // below override them. The new number is the owner's ASN prefix plus the next
            // SHIPPING_ORDER number for the warehouse.
            WmsAutoMapper.Mapper.Map(parter, dto);
            WmsAutoMapper.Mapper.Map(transport, dto);
            WmsAutoMapper.Mapper.Map(udf, dto);
            //出库单号
            dto.SHIPPING_ORDER_ID = (owner != null ? owner.ASN_ALPHA_PREFIX : String.Empty)
                 + NextNumGenService.GetInstance().GenNextNumStr("SHIPPING_ORDER", wh);
            dto.CREATED_DATE = DateTime.Now;//创建日期同步覆盖
            dto.ORDER_TYPE_SC = "AO06";//差异出库单
            dto.ORDER_FROM_SC = "FromManual";//系统手工生成
            dto.ORDER_STATUS_SC = OrderStatus.New.ToString();//新单
            // External ids, owner, SKU owner and requested ship date come from the source order.
            dto.EXTERNAL_ORDER_ID = order.EXTERNAL_ORDER_ID;
            dto.EXTERNAL_ORDER_ID2 = order.EXTERNAL_ORDER_ID2;
            dto.OWNER_ID = order.OWNER_ID;
            dto.SKU_OWNER_ID = order.SKU_OWNER_ID;
            dto.REQUEST_SHIP_DATE = order.REQUEST_SHIP_DATE;
            // CheckOrderUDF4 searches this remark for the source number.
            dto.SO_REMARK = "差异生成出库-" + order.SHIPPING_ORDER_ID;
            return dto;
        }
        /// <summary>
        /// 创建订单
        /// </summary>
        /// <returns></returns>
        public string CreateOrder()
        {
            // Every header model is copied from this one dto, then auto-filled and null-converted.
            ShippingOrderEditDTO shippingorderEdit = GetShippingorderEditDTO();

            shipping_order shippingOrderModel = new shipping_order();
            WmsAutoMapper.Mapper.Map(shippingorderEdit, shippingOrderModel);
            baseService.AutoFillModelData(shippingOrderModel);
            shippingOrderModel.ConvertNULL(true);

            shipping_trade_partner parterModel = new shipping_trade_partner();
            WmsAutoMapper.Mapper.Map(shippingorderEdit, parterModel);
            baseService.AutoFillModelData(parterModel);
            parterModel.ConvertNULL(true);

            shipping_transport transportModel = new shipping_transport();
            WmsAutoMapper.Mapper.Map(shippingorderEdit, transportModel);
            baseService.AutoFillModelData(transportModel);
            transportModel.ConvertNULL(true);

            shipping_udf udfModel = new shipping_udf();
            WmsAutoMapper.Mapper.Map(shippingorderEdit, udfModel);
            baseService.AutoFillModelData(udfModel);
            udfModel.ConvertNULL(true);

            // Details come first, because GenerateShippingOrderDetail fills in the header totals
            // before the header is inserted.
            var model = GenerateShippingOrderDetail(shippingOrderModel);
            _repo.Insert(model.order);
            _repo.Insert(parterModel);
            _repo.Insert(transportModel);
            _repo.Insert(udfModel);
            //第二步，执行流程
            var process = GenerateShippingProcessList(shippingOrderModel.SHIPPING_ORDER_ID);
            var processModel = GenerateShippingProcess(process, shippingOrderModel.SHIPPING_ORDER_ID);
            _repo.Insert(processModel);
            if (process.Any())
            {
                _repo.BatchInsert(process.ToArray());
            }
            // Inserts are only queued; the commit happens in Execute after the receipts are built.
            _repo.BatchInsert(model.details.ToArray());
            //批次赋值
            _repo.BatchInsert(model.detailLots.ToArray());
            _repo.BatchInsert(model.detailUdfs.ToArray());
            return model.order.SHIPPING_ORDER_ID;
        }


        public ShippingOrderDetailEditDTO GetOrderDetailEditDTO(shipping_order od, shipping_order_detail ord, shipping_detail_lot detailLot, decimal lineId, decimal diffQty)
        {
            ShippingOrderDetailEditDTO dto = new ShippingOrderDetailEditDTO();
            // The lot is mapped first and the source line second, so shared members take the
            // line's values; id, line number, quantities and status are then overridden.
            WmsAutoMapper.Mapper.Map(detailLot, dto);
            WmsAutoMapper.Mapper.Map(ord, dto);
            dto.SHIPPING_ORDER_ID = od.SHIPPING_ORDER_ID;
            dto.LINE_ID = lineId;
            dto.CREATED_DATE = DateTime.Now;
            // ORDER_QTY and ORIGINAL_QTY are both the difference quantity.
            dto.ORDER_QTY = diffQty;
            dto.ORDER_STATUS_SC = "10";//新单
            dto.ORIGINAL_QTY = diffQty;
            // Totals scale the unit values by the difference, e.g. NET_WGT 2 × 3 = 6; a missing
            // UNIT_PRICE counts as 0.
            dto.TOTAL_GROSS_WGT = (ord.GROSS_WGT * diffQty);
            dto.TOTAL_NET_WGT = (ord.NET_WGT * diffQty);
            dto.TOTAL_VOLUME = (ord.VOLUME * diffQty);
            dto.TOTAL_AMOUNT = ((ord.UNIT_PRICE ?? 0) * diffQty);
            return dto;
        }

        public ShippingOrderDetails GenerateShippingOrderDetail(shipping_order shippingOrderModel)
        {
            ShippingOrderDetails model = new ShippingOrderDetails();

            // These locals shadow the fields of the same name; the source lots and udfs are
            // reached through this.
            List<shipping_order_detail> details = new List<shipping_order_detail>();

            List<shipping_detail_lot> detailLots = new List<shipping_detail_lot>();

            List<shipping_detail_udf> detailUdfs = new List<shipping_detail_udf>();
            // Line numbers restart at 1 in the new order.
            decimal lineId = 1;
            // Iterates only the difference lines collected by CheckOrderDetail, not every source
            // line.
            foreach (var item in this.details)
            {
                //MES 的接货数量 记录差异数量  实际出库数量=MES的
                var upd = this.detailUdfs.Where(a => a.LINE_ID == item.LINE_ID)?.FirstOrDefault();
                var UDF30 = upd?.SOD_UDF30;
                // First throws when the line has no lot row.
                var detailLot = this.detailLots.Where(a => a.LINE_ID == item.LINE_ID).First();
                //差异发货单按照MES接单数量生成出库单  出货数量-MES接收数量=入库单差异数量
                shipping_order_detail details1 = new shipping_order_detail();
                // Same formula as in GenerateReceiptDetail, so each new shipping line and its
                // receipt line carry the same quantity.
                decimal diffQty = ((decimal)item.SHIPPED_QTY) - Convert.ToDecimal(UDF30);
                ShippingOrderDetailEditDTO shippingorderdetailEdit = GetOrderDetailEditDTO(shippingOrderModel, item,detailLot, lineId, diffQty);
                WmsAutoMapper.Mapper.Map(shippingorderdetailEdit, details1);
                baseService.AutoFillModelData(details1);
                details1.ConvertNULL(true);
                details.Add(details1);

                shipping_detail_lot detailLot1 = new shipping_detail_lot();
              
                WmsAutoMapper.Mapper.Map(shippingorderdetailEdit, detailLot1); 
                baseService.AutoFillModelData(detailLot1);
                // SKU_PROPERTY is taken from the source lot rather than from the dto.
                detailLot1.SKU_PROPERTY = detailLot.SKU_PROPERTY;
                detailLots.Add(detailLot1);

                shipping_detail_udf detailUdf = new shipping_detail_udf();
                WmsAutoMapper.Mapper.Map(shippingorderdetailEdit, detailUdf);
                // SOD_UDF1 and SOD_UDF3 are carried over from the source line's udf.
                detailUdf.SOD_UDF1 = upd?.SOD_UDF1;//MES生产订单
                detailUdf.SOD_UDF3 = upd?.SOD_UDF3;//150BIN编码，比若生产线
                baseService.AutoFillModelData(detailUdf);
                detailUdfs.Add(detailUdf);
                lineId++;
            }
            #region 总信息
            // Header totals are sums over the new lines; TOTAL_ORIGINAL_QTY equals
            // TOTAL_ORDER_QTY, because each line sets both to the difference.
            shippingOrderModel.TOTAL_AMOUNT = details.Sum(s => s.TOTAL_AMOUNT);
            shippingOrderModel.TOTAL_ORDER_QTY = details.Sum(s => s.ORDER_QTY);
            shippingOrderModel.TOTAL_GROSS_WGT = details.Sum(s => s.TOTAL_GROSS_WGT);
            shippingOrderModel.TOTAL_VOLUME = details.Sum(s => s.TOTAL_VOLUME);
            shippingOrderModel.TOTAL_NET_WGT = details.Sum(s => s.TOTAL_NET_WGT);
            shippingOrderModel.SKU_COUNT = details.Select(a => a.SKU_ID).Distinct().Count();
            shippingOrderModel.TOTAL_ORIGINAL_QTY = details.Sum(s => s.ORIGINAL_QTY);
            #endregion

            model.details = details;
            model.detailLots = detailLots;
            model.detailUdfs = detailUdfs;
            model.order = shippingOrderModel;

            return model;
        }
        /// <summary>
        /// 生成出库单操作流程
        /// </summary>
        /// <param name="orderId">订单号</param>
        /// <returns></returns>
        public List<shipping_process_list> GenerateShippingProcessList(string orderId)
        {
            List<shipping_process_list> list = new List<shipping_process_list>();
            // Reuses the source order's loaded process rows: each one gets a new GUID and the new
            // order id, so afterwards those objects no longer describe the source order.
            foreach (var item in this.process)
            {
                item.GUID = CommonMethod.GenerateGUID();
                item.ORDER_ID = orderId;
                item.PROCESS_STATUS = ProcessStatus.New;//初始化
                // The New step is stamped with the current time and completed at once.
                if (item.EXECUTE_OPSTEP_SC == OrderStatus.New)//ord将新建设为当前操作环节直接完成
                {
                    item.EXECUTE_B_DATE = DateTime.Now;
                    item.EXECUTE_E_DATE = DateTime.Now;
                    item.PROCESS_STATUS = ProcessStatus.Complete;
                }
                list.Add(item);
            }
            return list;
        }
        /// <summary>
        /// 生成出库单操作实时节点
        /// </summary>
        /// <param name="orderId"></param>
        /// <returns></returns>
        public shipping_process GenerateShippingProcess(List<shipping_process_list> processList, string orderId)
        {
            // The setting is read by the source order's owner and order type, not by the new
            // order's AO06 type.
            var op_setting = GetOptionSettting(order.OWNER_ID, order.ORDER_TYPE_SC);
            // The flags come from the setting; the operation flow is computed from the rewritten
            // process rows with the "OT" direction.
            shipping_process processModel = new shipping_process()
            {
                ORDER_ID = orderId,
                OOPS_GUID = op_setting.OOPS_GUID,
                IS_ORDER_HANDOVER = op_setting.IS_HANDOVER,//交接
                IS_ORDER_LOADING = op_setting.IS_LOADING,//装车
                IS_ORDER_REVIEW = op_setting.IS_REVIEW,//复核
                IS_ORDER_STOCKUP = op_setting.IS_STOCKUP,//备货
                IS_ORDER_WAVE = op_setting.IS_WAVE,//波次
                IS_ORDER_WEIGHT = op_setting.IS_WEIGHT,//称重
                ORDER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(orderId, op_setting.ORDER_OPERATION_FLOW,processList, "OT", true)
            };
            return processModel;
        }

        #endregion


        #endregion
    }
}
