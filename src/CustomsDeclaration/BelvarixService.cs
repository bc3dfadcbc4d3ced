/*
 * Serves a warehouse's receiving, quality-check and search screens through one repository, one
 * unit of work and collaborators resolved once in the constructor. Case receiving spreads a
 * quantity over a SKU's open receipt lines in LINE_ID order. It then runs the receiving and
 * putaway processors under an order lock and one database transaction. The QC path lists lines
 * that lack a qc_detail, creates a QC header and detail for a line with a rule picked from SKU or
 * owner settings, and confirms results through InboundFunction. The WCS weighing call matches an
 * open line, checks the weight against a SKU limit, saves a new case number and returns label
 * data. Both paged searches validate field and sort names, qualify them with table aliases and
 * format them into fixed SQL templates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

using Microsoft.EntityFrameworkCore;

using Newtonsoft.Json;

using Quantum.Framework;
using Quantum.Framework.Config;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.DataConvert;
using Quantum.FrameWorkCore.Tools;
using Quantum.FrameWorkCore.ObjectUtils;

using SCM.RoleManage.DTO;

using SCM.WMS7.Model.Models;

using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.Processor.Serial;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.CustomsDeclaration.Belvarix;
using ReceivingProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.ReceivingProcessor;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class BelvarixService : BaseService, IBelvarixService
    {
        /// <summary>
        /// Container used by the constructor and again inside methods to resolve processors and
        /// services on each call.
        /// </summary>
        private IWmsWorkContext _unity = null;
        /// <summary>
        /// Repository for every read and write here; writes become permanent only through the unit
        /// of work's Commit.
        /// </summary>
        private CrudRepositoryBase _repo;
        /// <summary>
        /// Its DataContext carries the explicit transaction in LpnCaseReceving, and its
        /// Commit(true) runs before that transaction commits.
        /// </summary>
        private UnitOfWork<scmwmsContext> _unitofWork;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public BelvarixService(IWmsWorkContext unity, CrudRepositoryBase repo, UnitOfWork<scmwmsContext> unitofWork)
        {
            this._unity = unity;
            this._repo = repo;
            this._unitofWork = unitofWork;
            // These are resolved once per service instance, so every later call shares the same
            // warehouse settings and helper services.
            this._whModel = unity.Resolve<WHConfigQueryDTO>();
            this._unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            this._baseInfoService = unity.Resolve<BaseInfoService>();
            this._inboundFunction = unity.Resolve<InboundFunction>();
            this._inboundCommonMethod = unity.Resolve<InboundCommonMethod>();
            this._nextNumberGenService = unity.Resolve<NextNumGenService>();
            this.cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
        }

        /// <summary>
        /// Warehouse configuration passed on to the attribute lookup and to QC input and
        /// confirmation.
        /// </summary>
        private WHConfigQueryDTO _whModel = null;

        private UnitOfWorkWrap<scmwmsContext> _unitOfWorkWrap = null;

        private BaseInfoService _baseInfoService = null;

        private InboundFunction _inboundFunction = null;
        private InboundCommonMethod _inboundCommonMethod = null;

        private NextNumGenService _nextNumberGenService = null;

        /// <summary>
        /// Filled on first use of LoginUser and kept for the life of this instance.
        /// </summary>
        private DTO_LOGIN_USER_INFO _user = null;

        /// <summary>
        /// Only WCSWeight reads this; CreateReceiptQc asks UserContext directly.
        /// </summary>
        private DTO_LOGIN_USER_INFO LoginUser
        {
            get
            {
                if (_user == null)
                {
                    _user = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
                }

                return _user;
            }
        }

        /// <summary>
        /// WCSWeight registers owner, SKU and SKU UDF ids here before it reads them back with the
        /// Get methods.
        /// </summary>
        private CacheOwnerInfo cacheOwnerInfo = null;

        #region 服务

        /// <summary>
        /// Builds one entry per distinct SKU and pack pair on the receipt, with the SKU's
        /// LOT_ATTR04 template detail and its attribute code list when defined, and the PACK_QTY of
        /// pack level "3". For example, three lines of SKU A with pack P1 and one line of SKU A
        /// with pack P2 give two entries.
        /// </summary>
        public List<LpnCaseRecevingDTO> GetSkuLotAndPackCount(string receiptId)
        {
            List<LpnCaseRecevingDTO> lpnCaseRecevingDtoList = new List<LpnCaseRecevingDTO>();
            var ownerId = _repo.GetByID<receipt>(receiptId).OWNER_ID;
            var receiptDetailList = _repo.GetByQuery<receipt_detail>(c => c.RECEIPT_ID == receiptId).ToList();
            var skuIds = receiptDetailList.Select(c => c.SKU_ID).ToList();
            // SKUs and packs for all lines are loaded in one query each and then matched in memory
            // for each pair.
            var skuList = _repo.GetByQuery<sku>(c => skuIds.Contains(c.SKU_ID) && c.OWNER_ID == ownerId).ToList();
            var skuPackList = _repo.GetByQuery<sku_pack>(c => skuIds.Contains(c.SKU_ID) && c.OWNER_ID == ownerId).ToList();
            // Grouping drops every other line field, so only SKU_ID and PACK_ID are read from the
            // grouped rows below.
            receiptDetailList = receiptDetailList.GroupBy(c => new {
                c.SKU_ID,
                c.PACK_ID,
            }).Select(c => new receipt_detail()
            {
                SKU_ID = c.Key.SKU_ID,
                PACK_ID = c.Key.PACK_ID,
            }).ToList();
            foreach (var item in receiptDetailList)
            {
                var lpnCaseRecevingDTO = new LpnCaseRecevingDTO();
                var sku = skuList.FirstOrDefault(c => c.SKU_ID == item.SKU_ID);
                // Only the first template row for LOT_ATTR04 is used; its LOT_ATTR_VALUE becomes
                // the GROUP_ID filter for the attribute list.
                var lotTemplateDetail = _repo.GetByQuery<lot_template_detail>(c => c.LOT_TEMPLATE_ID == sku.LOT_TEMPLATE_ID && c.LOT_ATTR_FIELD == "LOT_ATTR04").FirstOrDefault();
                if (lotTemplateDetail != null)
                {
                    var lotTemplateDetailQueryDto = WmsAutoMapper.Mapper.Map<lot_template_detail, LotTemplateDetailQueryDTO>(lotTemplateDetail);
                    lpnCaseRecevingDTO.LOT_TEMPLATE_DETAIL = lotTemplateDetailQueryDto;
                    var searchParam = new Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters();
                    searchParam.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem()
                    {
                        Field = "GROUP_ID",
                        Method = QueryMethod.EQ,
                        Value = lotTemplateDetail.LOT_ATTR_VALUE
                    });
                    var queryDtoList = _baseInfoService.GetAttributeList(searchParam, _whModel);
                    lpnCaseRecevingDTO.LOT_ATTR_CODE_QUERY_DTO = queryDtoList;
                } 
                // Matched on PACK_ID among the packs loaded for these SKUs.
                var skuPack = skuPackList.FirstOrDefault(c => c.PACK_ID == item.PACK_ID);
                // PACK_QTY on the result comes from the first pack_detail at level "3" for that
                // pack.
                var packDetail = _repo.GetByQuery<pack_detail>(c => c.PACK_ID == skuPack.PACK_ID && c.PACK_LEVEL == "3").FirstOrDefault();
                lpnCaseRecevingDTO.SKU_ID = item.SKU_ID;
                lpnCaseRecevingDTO.OWNER_ID = ownerId;
                lpnCaseRecevingDTO.PACK_QTY = packDetail.PACK_QTY;
                lpnCaseRecevingDtoList.Add(lpnCaseRecevingDTO);
            }

            return lpnCaseRecevingDtoList;
        }

        /// <summary>
        /// LPN的收货
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="lpnId"></param>
        /// <param name="caseNo"></param>
        /// <param name="skuId"></param>
        /// <param name="receivingQty"></param>
        /// <returns></returns>
        public string LpnCaseReceving(string receiptId, string lpnId, string caseNo, string skuId, decimal receivingQty, LotAttributeDTO lot)
        {
            // Only this SKU's lines still below their expected quantity are taken, in LINE_ID
            // order, so GenerateRDH fills lower line numbers first.
            var receiptDetailList = _repo.GetByQuery<receipt_detail>(x => x.RECEIPT_ID == receiptId && x.SKU_ID == skuId && x.RECEIVED_QTY < x.EXPECTED_QTY).OrderBy(x => x.LINE_ID).ToList();
            CheckReceitDetail(receiptDetailList);
            var qty = receivingQty;
            // qty comes back as the part that fit on no line. With open lines of 5 and 10,
            // receiving 12 gives rows of 5 and 7 and leaves 0. Receiving 20 leaves 5, and
            // CheckOverReceiving throws before anything is written.
            var detailHistoryList = GenerateRDH(receiptDetailList, ref qty);
            CheckOverReceiving(qty);
            // Every generated row gets this LPN, case and the fixed location "STAGE", and when lot
            // attributes are given they are copied onto it with Extend.
            detailHistoryList.ForEach(p => {
                p.LPN_ID = lpnId;
                p.CASE_ID = caseNo;
                p.LOC = "STAGE";
                if (lot != null)
                {
                    p.Extend<ReceiptDetailHistoryEditDTO, LotAttributeDTO>(lot);
                }
            });
            var lineIds = receiptDetailList.Select(p => p.LINE_ID).Distinct().ToList();
            var lotList = _repo.GetByQuery<receipt_detail_lot>(p => p.RECEIPT_ID == receiptId && lineIds.Contains(p.LINE_ID));
            // Each receipt group becomes one locked order entry with the receipt line ids of its
            // rows.
            var stockupDetailsHistoryGroups = detailHistoryList.GroupBy(x => x.RECEIPT_ID);
            var orders = stockupDetailsHistoryGroups.Select(x => new
                OrderDetailAction() { OrderId = x.Key, LineIds = x.Select(n => n.RECEIPT_LINE_ID).ToList() }).ToList();
            // The lock over these orders and lines is taken, with the warehouse id set, before the
            // transaction opens, and it is scoped to this using block.
            using (var lockGroup = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Receiving", orders))
            {
                lockGroup.SetWhId(CommonMethod.GetWhGid(_unity));
                lockGroup.Lock();
                // A ReadCommitted transaction on the unit of work's context wraps all processor
                // work for this call.
                using var _transaction = _unitofWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
                var putawayProcessor =
                    _unity.Resolve<PutawayProcessor>();
                var receivingProcessor =
                    _unity.Resolve<ReceivingProcessor>();
                var receiptSerialService = _unity.Resolve<ReceiptSerialService>();
                try
                {
                    receivingProcessor.SetIsAutoCommit(true);
                    foreach (var group in stockupDetailsHistoryGroups)
                    {
                        // Within each group receiving runs first, and putaway is then created from
                        // the receiving processor's Data, so putaway depends on receiving's
                        // output.
                        receivingProcessor.SetProcessData(group.ToList());
                        receivingProcessor.Exceute(group.Key);
                        putawayProcessor.SetProcessData(group.Key, false);
                        putawayProcessor.CreatePutaway(receivingProcessor.Data);
                    }

                    // The unit of work commits before the database transaction does, and both
                    // happen only after every group succeeded.
                    _unitofWork.Commit(true);
                    _transaction.Commit();
                }
                catch (Exception e)
                {
                    // On failure the receipt, SKU, LPN and case are logged with the serialized
                    // exception, the unit of work is reset and the transaction rolled back. A
                    // failing rollback is only logged, and throw rethrows the first exception.
                    LogEx.LogInfo($"入库单【{receiptId}】货品【{skuId}】LPN【{lpnId}】CASE_NO【{caseNo}】收货失败,原因:{Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(e)}");
                    try
                    {
                        _unitofWork.Reset();
                        _transaction.Rollback();
                    }
                    catch (Exception ee)
                    {
                        LogEx.LogDebug(ee.Message);
                    }

                    throw;
                }
            }

            // Checked after the lock block ends: the method returns an empty string when no line
            // of this SKU remains open, and "lastCase" while some still do.
            var lastOrder = _repo.GetQueryableByQuery<receipt_detail>(x => x.RECEIPT_ID == receiptId && x.SKU_ID == skuId && x.RECEIVED_QTY < x.EXPECTED_QTY).Any();
            if (!lastOrder)
            {
                return string.Empty;
            }

            return "lastCase";
        }

        /// <summary>
        /// Rejects a null or empty line list, which also covers a SKU whose lines are all fully
        /// received.
        /// </summary>
        private void CheckReceitDetail(List<receipt_detail> detailList)
        {
            if (detailList == null || !detailList.Any()) throw new BusinessException("入库明细不存在或入库明细已收货完成,请检查!");
        }

        /// <summary>
        /// A positive remainder means more was offered than the open lines could take; an exact
        /// fill leaves 0 and passes.
        /// </summary>
        private void CheckOverReceiving(decimal qty)
        {
            if (qty > 0) throw new BusinessException("入库明细不存在或入库明细已收货完成,请检查!");
        }

        /// <summary>
        /// Does nothing without an LPN. A pick passes when it equals both the summed available and
        /// the summed inventory quantity, so the whole LPN is taken. Otherwise any row with a case
        /// id rejects it: with 10 on hand, picking 10 passes, while picking 6 passes only when no
        /// row has a case id.
        /// </summary>
        private void CheckUnWholeLpn(string lpnId, decimal pickedQty, List<vinventory_std> invList)
        {
            if (string.IsNullOrEmpty(lpnId))
            {
                return;
            }

            var availableQty = invList.Sum(p => p.AVAILABLE_QTY.Value);
            var INV_QTY = invList.Sum(p => p.INV_QTY);

            if (pickedQty == availableQty && pickedQty == INV_QTY)
            {
                return;
            }

            if (invList.Any(p => !string.IsNullOrWhiteSpace(p.CASE_ID.GetRealString())))
            {
                throw new BusinessException(C.R("库存信息有箱码,不允许部分托盘拣货,请选择按箱拣货!"));
            }
        }

        private Dictionary<shipping_stockup_detail, decimal> OrganizationStockupDictory(List<shipping_stockup_detail> stockUpList, decimal pickQty)
        {
            var stockupDictory = new Dictionary<shipping_stockup_detail, decimal>();
            foreach (var stockUp in stockUpList)
            {
                var qty = Math.Min(pickQty, CommonMethod.GetDecReduce(stockUp.STOCKUP_QTY, stockUp.PICKED_QTY));
                stockupDictory.Add(stockUp, qty);
                pickQty -= qty;
                // The Last() comparison uses the entity's equality, so the excess is added only on
                // the item that matches the list's last element.
                if (stockUp == stockUpList.Last() && pickQty > 0)
                {
                    stockupDictory[stockUp] = stockupDictory[stockUp] + pickQty;
                }

                if (pickQty <= 0)
                {
                    break;
                }
            }

            return stockupDictory;
        }

        /// <summary>
        /// Rejects a null or empty list of stock-up lines.
        /// </summary>
        private void CheckShppingStockupDetailExists(List<shipping_stockup_detail> stockUpList)
        {
            if (stockUpList == null || !stockUpList.Any()) throw new BusinessException(C.R("没有符合条件的备货明细,请检查!"));
        }

        /// <summary>
        /// Compares the pick against the quantity that can be picked.
        /// </summary>
        private void CheckQty(decimal pickedQty, decimal availableQty)
        {
            if (pickedQty > availableQty) throw new BusinessException(C.R($"实际拣货数量[{pickedQty}]大于可拣货数量[{availableQty}],请检查!"));
        }

        /// <summary>
        /// Same check as CheckQty, but its message names the quantity still waiting to be picked.
        /// </summary>
        private void CheckUnCompleteQty(decimal pickedQty, decimal availableQty)
        {
            if (pickedQty > availableQty) throw new BusinessException(C.R($"实际拣货数量[{pickedQty}]大于待拣货数量[{availableQty}],请检查!"));
        }

        /// <summary>
        /// Meant for a leftover after allocation: any positive remainder means more was picked than
        /// could be placed.
        /// </summary>
        private void CheckQty(decimal pickedQty)
        {
            if (pickedQty > 0) throw new BusinessException(C.R("拣货数量大于可拣货数量,请检查!"));
        }


        /// <summary>
        /// Closed and cancelled orders are rejected, and the message includes the order id.
        /// </summary>
        private void CheckShippingOrderStatus(shipping_order shippingOrder)
        {
            if (shippingOrder.ORDER_STATUS_SC.IsIn(CommonStatus.Closed, CommonStatus.Cancelled)) throw new BusinessException(C.R("出库单" + shippingOrder.SHIPPING_ORDER_ID + "已取消或者关闭,不能操作，请检查!"));
        }

        /// <summary>
        /// Rejects a null order.
        /// </summary>
        private void CheckShippingOrderExists(shipping_order shippingOrder)
        {
            if (shippingOrder == null) throw new BusinessException(C.R("出库订单不存在或已删除,请检查!"));
        }

        #endregion

        #region 品检 （入库更改了）

        /// <summary>
        /// Lists the receipt lines that have no qc_detail yet, and returns an empty list once every
        /// line has one. Each row combines the owner's six UDFs, the receipt creation date, the
        /// line's vendor, unit, SKU and name, the SKU's factory and size, and the line's LOT_ATTR02
        /// and dates.
        /// </summary>
        public List<GalvenexQcQueryDTO> GetGalvenexQcQueryData(string receiptId)
        {
            List<GalvenexQcQueryDTO> GalvenexQcQueryDTOList = new List<GalvenexQcQueryDTO>();
            var receipt = _repo.GetByID<receipt>(receiptId);
            // Line ids that already have QC detail rows on this receipt.
            var lineIds = _repo.GetByQuery<qc_detail>(c => c.RECEIPT_ID == receiptId).Select(c => c.LINE_ID).ToList();
            var query = _repo.GetQueryableByQuery<receipt_detail>(c => c.RECEIPT_ID == receiptId);
            // The exclusion filter is added only when such ids exist.
            if (lineIds.Count > 0)
            {
                query = query.Where(c => !lineIds.Contains(c.LINE_ID));
            }
            var receiptDetailList = query.ToList();
            if (receiptDetailList.Count == 0)
            {
                return GalvenexQcQueryDTOList;
            }
            // Lot rows for the whole receipt are loaded once and matched to each line by LINE_ID.
            var receiptDetailLotList = _repo.GetByQuery<receipt_detail_lot>(c => c.RECEIPT_ID == receiptId);
            var owner = _repo.GetByID<owner>(receipt.OWNER_ID);
            if (receiptDetailList.Count > 0)
            {
                var skuIds = receiptDetailList.Select(c => c.SKU_ID).Distinct().ToList();
                var skuList = _repo.GetByQuery<sku>(c => skuIds.Contains(c.SKU_ID) && c.OWNER_ID == receipt.OWNER_ID).ToList();
                var skuPackList = _repo.GetByQuery<sku_pack>(c => skuIds.Contains(c.SKU_ID) && c.OWNER_ID == receipt.OWNER_ID).ToList();
                foreach(var item in receiptDetailList)
                {
                    var galvenexQcQueryDTO = new GalvenexQcQueryDTO();
                    galvenexQcQueryDTO.OWNER_UDF1 = owner.OWNER_UDF1;
                    galvenexQcQueryDTO.OWNER_UDF2 = owner.OWNER_UDF2;
                    galvenexQcQueryDTO.OWNER_UDF3 = owner.OWNER_UDF3;
                    galvenexQcQueryDTO.OWNER_UDF4 = owner.OWNER_UDF4;
                    galvenexQcQueryDTO.OWNER_UDF5 = owner.OWNER_UDF5;
                    galvenexQcQueryDTO.OWNER_UDF6 = owner.OWNER_UDF6;
                    galvenexQcQueryDTO.CREATE_DATE = receipt.CREATED_DATE;
                    galvenexQcQueryDTO.VENDOR_ID = item.VENDOR_ID;
                    galvenexQcQueryDTO.VENDOR_NAME = item.VENDOR_NAME;
                    galvenexQcQueryDTO.UOM_ID = item.UOM_ID;
                    galvenexQcQueryDTO.LINE_ID = item.LINE_ID;
                    galvenexQcQueryDTO.SKU_ID = item.SKU_ID;
                    galvenexQcQueryDTO.SKU_NAME = item.SKU_NAME;
                    // The proposed QC quantity starts at the line's ORIGINAL_QTY.
                    galvenexQcQueryDTO.QC_QTY = item.ORIGINAL_QTY;


                    var sku = skuList.FirstOrDefault(c => c.SKU_ID == item.SKU_ID);
                    if (sku != null)
                    {
                        galvenexQcQueryDTO.FACTORY_ID = sku.FACTORY_ID;
                        galvenexQcQueryDTO.FACTORY_NAME = sku.FACTORY_NAME;
                        galvenexQcQueryDTO.SKU_SIZE = sku.SKU_SIZE;
                    }
                    var receiptDetailLot = receiptDetailLotList.FirstOrDefault(c => item.LINE_ID == c.LINE_ID);
                    if (receiptDetailLot != null)
                    {
                        galvenexQcQueryDTO.LOT_ATTR02 = receiptDetailLot.LOT_ATTR02;
                        galvenexQcQueryDTO.PRODUCE_DATE = receiptDetailLot.PRODUCE_DATE;
                        galvenexQcQueryDTO.EXPIRE_DATE = receiptDetailLot.EXPIRE_DATE;
                    }
                    GalvenexQcQueryDTOList.Add(galvenexQcQueryDTO);
                }   
            }
            return GalvenexQcQueryDTOList;
        }

        /// <summary>
        /// 品检单独创建QC
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="lineId"></param>
        /// <param name="qcDetail"></param>
        /// <returns></returns>
        private qc_detail CreateReceiptQc(string receiptId, decimal lineId,QcDetailQueryDTO qcDetail)
        {
            var receiptModel = _repo.GetByID<receipt>(receiptId);
            _repo.GetByQuery<receipt_process>(n => receiptId == n.RECEIPT_ID);

            try
            {
                // Checks run in this order: the receipt must exist, its total expected quantity
                // must not be zero, and it must be neither closed nor cancelled. Each message is
                // looked up by key through C.R.
                if (receiptModel == null)
                {
                    throw new BusinessException(C.R("Inbound_000133"));
                }

                ReceiptEditDTO receiptEditDto = null;
                qc _qc = null;
                receipt_detail receiptDetail = null;
                receipt_detail_lot receiptDetailLot = null;

                sku_rule skuRule = null;
                owner ownerInfo = null;
                qc_rule_detail qcRuleDetail = null;

                if (receiptModel.TOTAL_EXPECTED_QTY == 0)
                {
                    throw new BusinessException(C.R("Inbound_000134"));
                }

                if (receiptModel.RECEIPT_STATUS_SC.Equals(CommonStatus.Closed) ||
                    receiptModel.RECEIPT_STATUS_SC.Equals(CommonStatus.Cancelled))
                {
                    throw new BusinessException(C.R("Inbound_000129"));
                }

                receiptEditDto = new ReceiptEditDTO();

                // The receipt and its arrival, trade-partner and transport parts are merged into
                // one edit DTO, which QcRuleDetailFilter receives below.
                WmsAutoMapper.Mapper.Map(receiptModel, receiptEditDto);
                WmsAutoMapper.Mapper.Map(receiptModel.receipt_arrival, receiptEditDto);
                WmsAutoMapper.Mapper.Map(receiptModel.receipt_trade_partner, receiptEditDto);
                WmsAutoMapper.Mapper.Map(receiptModel.receipt_transport, receiptEditDto);

                string _qcRuleId = string.Empty;
                if (!string.IsNullOrEmpty(receiptModel.VENDOR_ID))
                {
                    //供应商
                    var vendor = _repo.GetByID<vendor>(receiptModel.VENDOR_ID);
                    if (vendor != null)
                    {
                        var skipQc = vendor.IS_SKIP_QC == "Y";
                    }
                }

                // Each receipt has one QC header: an existing one is reused, otherwise a new one
                // is numbered from the "QC" sequence with status Processing and flow PreQc, and
                // stamped with the current user and time.
                _qc = _repo.GetByQuery<qc>(d => d.RECEIPT_ID.Equals(receiptModel.RECEIPT_ID)).FirstOrDefault();

                if (_qc == null)
                {
                    _qc = new qc()
                    {
                        WH_ID = receiptModel.WH_ID,
                        QC_ID = _nextNumberGenService.GenNextNumStr("QC"),
                        OWNER_ID = receiptModel.OWNER_ID,
                        SKU_OWNER_ID = receiptModel.SKU_OWNER_ID,
                        RECEIPT_ID = receiptModel.RECEIPT_ID,
                        EXTERNAL_RECEIPT_ID = receiptModel.EXTERNAL_RECEIPT_ID,
                        PO_ID = receiptModel.PO_ID,
                        INBOUND_ID = receiptModel.INBOUND_ID,
                        QC_TYPE_SC = "Normal",
                        QC_STATUS_SC = QcStatus.Processing, //收货前品检为Processing
                        QC_FLOW_SC = QcFlow.PreQc,
                        IS_RECEIVED = "N",
                        IS_QC = "Y",
                        VENDOR_ID = receiptModel.VENDOR_ID,
                        VENDOR_NAME = receiptModel.VENDOR_NAME,
                        QC_BY = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser().UserID,
                        QC_DATE = DateTime.Now,
                    };

                    // The header is auto-filled, null-converted and quantity-checked before it is
                    // inserted.
                    this.AutoFillModelData(_qc);
                    _qc.ConvertNULL(true);
                    _qc.CheckQty();
                    _repo.Insert(_qc);
                }

                // Line and lot rows are read by the composite key of receipt id and line id.
                receiptDetail = _repo.GetByID<receipt_detail>(receiptId, lineId);
                receiptDetailLot = _repo.GetByID<receipt_detail_lot>(receiptId, lineId);

                skuRule = _repo.GetByID<sku_rule>(receiptModel.OWNER_ID, receiptDetail.SKU_ID);
                ownerInfo = _repo.GetByID<owner>(receiptModel.OWNER_ID);

                if (skuRule != null && !string.IsNullOrEmpty(skuRule.QC_RULE_ID))
                {
                    _qcRuleId = skuRule.QC_RULE_ID;
                }
                if (string.IsNullOrEmpty(_qcRuleId) && ownerInfo != null && !string.IsNullOrEmpty(ownerInfo.QC_RULE_ID))
                {
                    _qcRuleId = ownerInfo.QC_RULE_ID;
                }
                if (!string.IsNullOrEmpty(_qcRuleId))
                {
                    // Candidates are the active, QC-enabled details of that rule whose
                    // receipt-type text contains this receipt's type and whose
                    // MIN_SKU_QTY..MAX_SKU_QTY range holds the line's expected quantity.
                    // QcRuleDetailFilter then picks among them using the receipt and line DTOs.
                    qcRuleDetail = _inboundCommonMethod.QcRuleDetailFilter(_unity, _repo.GetByQuery<qc_rule_detail>(d => d.QC_RULE_ID.Equals(_qcRuleId) && d.RECEIPT_TYPE_SC.Contains(receiptModel.RECEIPT_TYPE_SC) && d.IS_ACTIVE.Equals("Y") && d.IS_QC.Equals("Y") && d.MAX_SKU_QTY >= receiptDetail.EXPECTED_QTY && d.MIN_SKU_QTY <= receiptDetail.EXPECTED_QTY).ToList(), receiptEditDto, WmsAutoMapper.Mapper.Map<receipt_detail, ReceiptDetailEditDTO>(receiptDetail, new ReceiptDetailEditDTO()));
                }

                // QC_QTY comes from the caller, and QC_SKIP_QTY is expected minus that: with 100
                // expected and 20 checked, 80 are skipped. Result counters start at 0, lot keys at
                // "N/A", and lot fields are copied from the line's lot row.
                var qcdetailmodel = new qc_detail()
                {
                    WH_ID = receiptModel.WH_ID,
                    QC_ID = _qc.QC_ID,
                    LINE_ID = lineId,
                    QC_STATUS_SC = QcStatus.New,

                    RECEIPT_ID = receiptId,
                    RECEIPT_LINE_ID = lineId,
                    RECEIVED_ID = "",

                    OWNER_ID = receiptDetail.OWNER_ID,
                    SKU_OWNER_ID = receiptDetail.SKU_OWNER_ID,
                    SKU_ID = receiptDetail.SKU_ID,
                    SKU_NAME = receiptDetail.SKU_NAME,
                    PACK_ID = receiptDetail.PACK_ID,

                    UOM_ID = receiptDetail.UOM_ID,
                    EA_UOM_ID = receiptDetail.EA_UOM_ID,

                    PACK_QTY = receiptDetail.PACK_QTY,

                    EXPECTED_QTY = receiptDetail.EXPECTED_QTY,

                    QC_QTY = qcDetail.QC_QTY,//QC数量
                    QC_SKIP_QTY = receiptDetail.EXPECTED_QTY.GetDecValue() - qcDetail.QC_QTY,

                    QCD_SKIP_QTY = 0m,
                    QCD_QTY = 0m,
                    GOOD_QTY = 0m,
                    DAMAGE_QTY = 0m,
                    HOLD_QTY = 0m,

                    QC_RESULT_SC = "",//品检结果

                    LOT = "N/A",
                    KEY_LOT = "N/A",

                    LOC = receiptDetail.LOC,
                    LPN_ID = receiptDetail.LPN_ID,
                    CASE_ID = receiptDetail.CASE_ID,
                    LOT_ATTR01 = receiptDetailLot.LOT_ATTR01,
                    LOT_ATTR02 = receiptDetailLot.LOT_ATTR02,
                    LOT_ATTR03 = receiptDetailLot.LOT_ATTR03,
                    LOT_ATTR04 = receiptDetailLot.LOT_ATTR04,
                    LOT_ATTR05 = receiptDetailLot.LOT_ATTR05,
                    LOT_ATTR06 = receiptDetailLot.LOT_ATTR06,

                    LOT_ATTR07 = receiptDetailLot.LOT_ATTR07,
                    LOT_ATTR08 = receiptDetailLot.LOT_ATTR08,
                    LOT_ATTR09 = receiptDetailLot.LOT_ATTR09,
                    LOT_ATTR10 = receiptDetailLot.LOT_ATTR10,


                    LOT_ATTR11 = receiptDetailLot.LOT_ATTR11,
                    LOT_ATTR12 = receiptDetailLot.LOT_ATTR12,
                    LOT_ATTR13 = receiptDetailLot.LOT_ATTR13,
                    LOT_ATTR14 = receiptDetailLot.LOT_ATTR14,
                    LOT_ATTR15 = receiptDetailLot.LOT_ATTR15,

                    EXTERNAL_LOT = receiptDetailLot.EXTERNAL_LOT,
                    PRODUCE_DATE = receiptDetailLot.PRODUCE_DATE,
                    EXPIRE_DATE = receiptDetailLot.EXPIRE_DATE,
                    SKU_PROPERTY = receiptDetailLot.SKU_PROPERTY,

                    RECEIPT_DATE = receiptDetail.RECEIPT_DATE,
                    VENDOR_ID = receiptDetail.VENDOR_ID,
                    VOLUME = receiptDetail.VOLUME,
                    GROSS_WGT = receiptDetail.GROSS_WGT,
                    NET_WGT = receiptDetail.NET_WGT,
                    UNIT_PRICE = receiptDetail.UNIT_PRICE,
                    QC_RULE_ID = qcRuleDetail == null ? "" : qcRuleDetail.QC_RULE_ID,
                    QC_RULE_LINE_ID = qcRuleDetail == null ? 0m : qcRuleDetail.LINE_ID,

                    QCD_UDF1 = qcDetail.QCD_UDF1,
                    QCD_UDF2 = qcDetail.QCD_UDF2,
                    QCD_UDF3 = qcDetail.QCD_UDF3,
                    QCD_UDF4 = qcDetail.QCD_UDF4,
                    QCD_UDF5 = qcDetail.QCD_UDF5,
                    QCD_UDF6 = qcDetail.QCD_UDF6,
                };

                // The detail goes through the same fill, null conversion and quantity check as the
                // header before insert.
                AutoFillModelData(qcdetailmodel);
                qcdetailmodel.ConvertNULL(true);
                qcdetailmodel.CheckQty();
                _repo.Insert(qcdetailmodel);

                //更新 IS_GENERATE_QC
                receiptDetail.IS_GENERATE_QC = "Y";
                // The detail insert and the line's IS_GENERATE_QC flag are committed together by
                // one Commit(true).
                _repo.Update(receiptDetail);
                _unitofWork.Commit(true);

                //由于经过触发器修改了数据，这里重取数据返回
                return _repo.GetByQuery<qc_detail>(c => c.QC_ID == qcdetailmodel.QC_ID && c.LINE_ID == qcdetailmodel.LINE_ID, true, true).FirstOrDefault();
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// 品检确认
        /// </summary>
        /// <param name="qcDetail"></param>
        /// <param name="dto"></param>
        private void QcConfirm(qc_detail qcDetail,QcDetailHistoryQueryDTO dto)
        {
            // The dto's QC_QTY is copied from the detail before the result is applied.
            dto.QC_QTY = qcDetail.QC_QTY;
            // When UDF7 is given, "是" books the whole QC quantity as good and any other value
            // books it as damaged, and the skipped quantity is carried into QCD_SKIP_QTY. An empty
            // UDF7 leaves these quantities as they were.
            if (!string.IsNullOrEmpty(dto.UDF7))
            {
                if (dto.UDF7 == "是")
                {
                    //是 记录里的良品
                    qcDetail.GOOD_QTY = qcDetail.QC_QTY;
                    qcDetail.DAMAGE_QTY = 0;
                }
                else
                {
                    //否 记录里的不良品
                    qcDetail.DAMAGE_QTY = qcDetail.QC_QTY;
                    qcDetail.GOOD_QTY = 0;
                }
                qcDetail.QCD_SKIP_QTY = qcDetail.QC_SKIP_QTY;
            }
            List<SyncResult> list = new List<SyncResult>();
            List<qc_detail_history> qcDetailHistoryList = null;

            // Returns one result per step and fills qcDetailHistoryList by ref.
            list = _inboundFunction.ExecuteQcInputAndConfirm(_unity, _unitofWork, qcDetail, _whModel, "", "",
                ref qcDetailHistoryList);

            // The first result marked IS_OK "N" stops the call with its error message.
            if (list.FirstOrDefault(f => f.IS_OK == "N") != null)
            {
                throw new BusinessException(list.FirstOrDefault(f => f.IS_OK == "N").ERROR_MSG);
            }

            // UDF7 to UDF9 are set only on the first history row.
            if (qcDetailHistoryList.Count > 0)
            {
                qcDetailHistoryList.First().UDF7 = dto.UDF7;
                qcDetailHistoryList.First().UDF8 = dto.UDF8;
                qcDetailHistoryList.First().UDF9 = dto.UDF9;
            }
        }


        
        #endregion
        /// <summary>
        /// WCS接口 称重产生标识号
        /// </summary>
        /// <param name="name"></param>
        /// <param name="provider"></param>
        /// <param name="lotNO"></param>
        /// <param name="weight"></param>
        public Tuple<string, object> WCSWeight(string name,string provider, string lotNO, string weight)
        {
            // Receipt statuses excluded from matching.
            var status = new List<int>() { CommonStatus.Cancelled, CommonStatus.Closed };
            // Picks the oldest open receipt line with this material name and supplier batch that
            // is not cancelled or closed and still short of its expected quantity, preferring
            // lines of the given supplier.
            var model = _repo.GetQueryableByQuery<v_receipt_detail_list>(p => p.SKU_NAME == name && lotNO == p.LOT_ATTR02 && p.EXPECTED_QTY > p.RECEIVED_QTY && !status.Contains(p.RECEIPT_STATUS_SC)).OrderByDescending(p => p.VENDOR_NAME == provider).ThenBy(p => p.CREATED_DATE).FirstOrDefault();

            // Because the ordering prefers the given supplier, a best match under another
            // VENDOR_NAME means no open line exists for this supplier, which gets its own message.
            if (model == null)
            {
                throw new BusinessException(C.R("物料名称与供应商批次未匹配上对应采购订单"));
            }
            if (model.VENDOR_NAME != provider)
            {
                throw new BusinessException(C.R("供应商名称未匹配上对应采购订单"));
            }
            // The weight is parsed only after a line is matched.
            if (!decimal.TryParse(weight, out var weightDe))
            {
                throw new BusinessException(C.R("称重数量有误，请检查!"));
            }
            // Owner, SKU and SKU UDF ids are registered in the cache before the Get calls below
            // read them.
            cacheOwnerInfo.AddOwners(new[] { model.OWNER_ID });
            cacheOwnerInfo.AddSkus(model.OWNER_ID, new[] { model.SKU_ID });
            cacheOwnerInfo.AddSkuUdfs(model.OWNER_ID, new[] { model.SKU_ID });

            var skuUdf = cacheOwnerInfo.GetSkuUdf(model.OWNER_ID, model.SKU_ID);
            // SKU_UDF5 is the allowed limit; a missing or unparsable value gives 0.
            var ug = decimal.TryParse(skuUdf?.SKU_UDF5, out var ugDe) ? ugDe : 0;
            var sku = cacheOwnerInfo.GetSku(model.OWNER_ID, model.SKU_ID);
            // The line's own PACK_ID is used, and the SKU's pack when the line has none.
            var packId = !string.IsNullOrEmpty(model?.PACK_ID) ? model.PACK_ID : sku?.PACK_ID;
            var pack = _unity.Resolve<ISkuPackService>();
            pack.Register(new List<string>() { packId });
            // The pack service is registered and initialised for this pack before its CasePack is
            // read.
            pack.Init(packId);
            var packQty = pack.CasePack?.PACK_QTY;

            // With GetDecReduce as the difference, this is the shortfall per unit of case
            // quantity: case 50 and weight 48 give 2/50 = 0.04. Above the limit the weight is
            // rejected, and a null case quantity makes the comparison false.
            var unitQty = CommonMethod.GetDecReduce(packQty, weightDe) / packQty;

            if (unitQty > ug)
            {
                throw new BusinessException(C.R("重量不符合标准"));
            }
            var receiptService = _unity.Resolve<ReceiptService>();
            //保存LPN、CASE
            var receiptEquipmentDetailEditDTO = new ReceiptEquipmentDetailEditDTO();
            // A new CASE_ID number becomes the label, and the matched line id and SKU are kept in
            // UDF1 and UDF2 of the saved equipment detail.
            receiptEquipmentDetailEditDTO.RECEIPT_ID = model.RECEIPT_ID;
            receiptEquipmentDetailEditDTO.EQUIPMENT_NO = NextNumGenService.GetInstance().GenNextNumStr("CASE_ID", 1, _unity).FirstOrDefault();//产生标签条码
            receiptEquipmentDetailEditDTO.EQUIPMENT_UDF1 = model.LINE_ID.ToString();
            receiptEquipmentDetailEditDTO.EQUIPMENT_UDF2 = model.SKU_ID;
            //保存LPN、CASE
            receiptService.SaveReceiptEquipmentDetail(receiptEquipmentDetailEditDTO);
            // Tare comes from the case pack, and skupTrae is looked up from the vendor list in
            // SKU_UDF1.
            var Tare = pack.CasePack?.TARE;

            var skupTrae = GetTrae(model.VENDOR_ID, skuUdf?.SKU_UDF1);

            // Returns the label number with an anonymous object of label fields. 物料名称 and both
            // unit fields come from the owner record, and 最低下限 joins GetDecPlus(skupTrae, Tare),
            // skupTrae and Tare after their fixed prefixes.
            return new Tuple<string, object>(receiptEquipmentDetailEditDTO.EQUIPMENT_NO, new
            {
                物料名称 = cacheOwnerInfo.GetOwner(model.OWNER_ID)?.OWNER_NAME,
                物料编码 = model.SKU_ID,
                单位=cacheOwnerInfo.GetOwner(model.OWNER_ID)?.OWNER_UDF4,
                入库编码 = model.EXTERNAL_LOT,
                是否热熔 = "否",
                操作人 = LoginUser.UserName,
                生产单位 = model.VENDOR_NAME,
                批次号 = model.LOT_ATTR02,
                卡号 = receiptEquipmentDetailEditDTO.EQUIPMENT_NO,
                卡面型号 = cacheOwnerInfo.GetSku(model.OWNER_ID, model.SKU_ID)?.SKU_SPEC,
                标签类别="物料标识卡",
                卡片时间 = DateTime.Now,
                物料简码 = model.SKU_ID,
                净重单位=cacheOwnerInfo.GetOwner(model.OWNER_ID)?.OWNER_UDF5,
                最低下限 =$"毛{CommonMethod.GetDecPlus(skupTrae, Tare)}皮{skupTrae}净{Tare}",
            });
        }

        /// <summary>
        /// Reads udf1 as comma-separated "vendor-value" pairs and returns the value of the first
        /// pair for vendorId that parses. With "A-2.5,B-3" and vendor B it returns 3. Only the
        /// first two dash parts count, a failed parse resets the result to 0 and the loop
        /// continues, and no match gives 0.
        /// </summary>
        decimal GetTrae(string vendorId,string udf1)
        {
            var trae = 0m;
            if (string.IsNullOrWhiteSpace(udf1))
            {
                return trae;
            }
            var strs = udf1.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var str in strs)
            {
                var items = str.Split(new[] { '-' }, StringSplitOptions.RemoveEmptyEntries);
                if (items.Length <= 1 || String.IsNullOrWhiteSpace(items[0]) || items[0] != vendorId)
                {
                    continue;
                }
                if (decimal.TryParse(items[1], out trae))
                {
                    break;
                }
            }
            return trae;
        }

        /// <summary>
        /// 入库订单查询扩展
        /// </summary>
        /// <param name="Search"></param>
        /// <returns></returns>
        public List<SCM.WMS7.DTO.Query.VReceiptListQueryDTO> SearchReceiptDatas(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters Search)
        {
            // Stays empty when there are no conditions, so the template's first slot gets nothing.
            var where = string.Empty;
            if (Search.QueryModel.Items.Any())
            {
                foreach (var item in Search.QueryModel.Items)
                {
                    // Each field must be made of ASCII letters, digits and underscores. It is then
                    // prefixed with the alias of the first listed table that has a property of
                    // that name.
                    CheckQueryField(item.Field);
                    item.Field = MatchFiled(new List<Type>() {
                        typeof(receipt),
                        typeof(receipt_transport),
                        typeof(receipt_trade_partner),
                        typeof(receipt_arrival),
                        typeof(receipt_udf),
                        typeof(qc),
                        typeof(owner)
                    }, item.Field, BelvarixSql.BELVARIX_SEARCH_RECEIPT_TABLE_ANONYMOUS);
                }
                where = " AND " + Search.GetSqlWhere();
            }
            // The sort text is rebuilt from scratch: items failing IsSafeSortItem are dropped, and
            // the first kept item starts "ORDER BY ". "A desc,bad-x" keeps only A with desc, and
            // if every item is dropped the sort slot stays empty.
            if (!string.IsNullOrEmpty(Search.PageInfo.SortField))
            {
                var SortField = Search.PageInfo.SortField;
                Search.PageInfo.SortField = string.Empty;
                var arr = SortField.Split(',').ToList();

                foreach (var item in arr)
                {
                    var on = item.Split(' ').ToList();
                    if (!IsSafeSortItem(on))
                    {
                        continue;
                    }

                    if (!string.IsNullOrEmpty(Search.PageInfo.SortField))
                    {
                        Search.PageInfo.SortField += ",";
                    }
                    else
                    {
                        Search.PageInfo.SortField += "ORDER BY ";
                    }

                    Search.PageInfo.SortField += MatchFiled(new List<Type>() {
                        typeof(receipt),
                        typeof(receipt_transport),
                        typeof(receipt_trade_partner),
                        typeof(receipt_arrival),
                        typeof(receipt_udf),
                        typeof(qc),
                        typeof(owner)
                    }, on.First(), BelvarixSql.BELVARIX_SEARCH_RECEIPT_TABLE_ANONYMOUS);
                    if (on.Count > 1)
                    {
                        Search.PageInfo.SortField += " " + on.Last();
                    }
                }
            }
            // Template slots are the condition text, the order clause, the row offset and the page
            // size: page 3 of size 20 gives offset 40.
            var sql = string.Format(BelvarixSql.BELVARIX_SEARCH_RECEIPT_LIST,
               where,
               Search.PageInfo.SortField,
               (Search.PageInfo.CurrentPage - 1) * Search.PageInfo.PageSize,
               Search.PageInfo.PageSize
           );


            // The SQL is run with no parameter list.
            var list = this._repo.SqlQuery<SCM.WMS7.DTO.Query.VReceiptListQueryDTO>(sql, null);

            // Code-to-description conversion runs only on a non-empty result.
            if (list.Any())
            {
                list.SetConvertDescription(_unity);
            }
            return list;
        }

        /// <summary>
        /// Works like SearchReceiptDatas but over receipt lines, with line, lot, line UDF, QC
        /// detail and unit tables for alias matching and the detail SQL templates.
        /// </summary>
        public List<SCM.WMS7.DTO.Query.VReceiptDetailsQueryDTO> SearchReceiptDetailDatas(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters Search)
        {
            var where = string.Empty;
            if (Search.QueryModel.Items.Any())
            {
                foreach (var item in Search.QueryModel.Items)
                {
                    // The same field check and alias prefixing as the receipt search, over the
                    // detail table list.
                    CheckQueryField(item.Field);
                    item.Field = MatchFiled(new List<Type>() {
                        typeof(receipt),
                        typeof(receipt_detail),
                        typeof(receipt_detail_lot),
                        typeof(receipt_detail_udf),
                        typeof(qc_detail),
                        typeof(uom)
                    }, item.Field, BelvarixSql.BELVARIX_SEARCH_RECEIPT_DETAIL_TABLE_ANONYMOUS);
                }
                where = " AND " + Search.GetSqlWhere();
            }
            // The same rebuild of the sort list applies, and any item that fails the check is
            // silently dropped.
            if (!string.IsNullOrEmpty(Search.PageInfo.SortField))
            {
                var SortField = Search.PageInfo.SortField;
                Search.PageInfo.SortField = string.Empty;
                var arr = SortField.Split(',').ToList();

                foreach (var item in arr)
                {
                    var on = item.Split(' ').ToList();
                    if (!IsSafeSortItem(on))
                    {
                        continue;
                    }

                    if (!string.IsNullOrEmpty(Search.PageInfo.SortField))
                    {
                        Search.PageInfo.SortField += ",";
                    }
                    else
                    {
                        Search.PageInfo.SortField += "ORDER BY ";
                    }

                    Search.PageInfo.SortField += MatchFiled(new List<Type>() {
                        typeof(receipt_detail),
                        typeof(receipt),
                        typeof(receipt_detail_lot),
                        typeof(receipt_detail_udf),
                        typeof(qc_detail),
                        typeof(uom)
                    }, on.First(), BelvarixSql.BELVARIX_SEARCH_RECEIPT_DETAIL_TABLE_ANONYMOUS);
                    if (on.Count > 1)
                    {
                        Search.PageInfo.SortField += " " + on.Last();
                    }
                }
            }
            // Same slots as the receipt search: condition text, order clause, offset (CurrentPage
            // - 1) * PageSize, and page size.
            var sql = string.Format(BelvarixSql.BELVARIX_SEARCH_RECEIPT_DETAIL_LIST,
               where,
               Search.PageInfo.SortField,
               (Search.PageInfo.CurrentPage - 1) * Search.PageInfo.PageSize,
               Search.PageInfo.PageSize
           );


            var list = this._repo.SqlQuery<SCM.WMS7.DTO.Query.VReceiptDetailsQueryDTO>(sql, null);

            if (list.Any())
            {
                list.SetConvertDescription(_unity);
            }
            return list;
        }

        /// <summary>
        /// Throws for null, empty, or any character outside ASCII letters, digits and underscore.
        /// </summary>
        private static void CheckQueryField(string field)
        {
            if (string.IsNullOrEmpty(field) || !Regex.IsMatch(field, @"^[A-Za-z0-9_]+$"))
            {
                throw new BusinessException(C.R("查询字段有误，请检查!"));
            }
        }

        /// <summary>
        /// The first token must pass the same character rule, and the last token, when there is
        /// more than one, must be ASC or DESC in any case. A list like "A, B" splits into " B",
        /// whose first token is empty, so B is dropped.
        /// </summary>
        private static bool IsSafeSortItem(List<string> on)
        {
            if (!Regex.IsMatch(on.First(), @"^[A-Za-z0-9_]+$"))
            {
                return false;
            }

            return on.Count <= 1
                || on.Last().Equals("ASC", StringComparison.OrdinalIgnoreCase)
                || on.Last().Equals("DESC", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The first table in list order with a property of exactly that name decides the match.
        /// Its alias is used when the dictionary has the table name, otherwise the bare field, and
        /// with no match the field comes back unchanged.
        /// </summary>
        private string MatchFiled(List<Type> tables, string field, Dictionary<string, string> TableAnonymous)
        {
            foreach (var table in tables)
            {
                var attr = table.GetProperties().Any(a => a.Name == field);

                if (attr)
                {
                    var t = table.Name;
                    return TableAnonymous.ContainsKey(t) ? $"{TableAnonymous[t]}.{field}" : field;
                }
            }
            return field;
        }

        /// <summary>
        /// Fills the lines in list order, each up to its open quantity (expected minus received),
        /// until the amount is used up; receivedQty comes back as what could not be placed.
        /// </summary>
        private List<ReceiptDetailHistoryEditDTO> GenerateRDH(List<receipt_detail> details, ref decimal receivedQty)
        {
            var rdh = new List<ReceiptDetailHistoryEditDTO>();
            // One receiving processor is resolved per call and builds the history rows for each
            // line.
            var rProcessor = _unity.Resolve<ReceivingProcessor>();
            foreach (var detail in details)
            {
                var canBeReceived = CommonMethod.GetDecReduce(detail.EXPECTED_QTY, detail.RECEIVED_QTY);
                // When this line can take all that remains, the rest goes here and the remainder
                // becomes 0: with 7 left and 10 open, one row of 7 is generated. A starting amount
                // of 0 also lands here and produces rows for 0 on the first line.
                if (canBeReceived >= receivedQty)
                {
                    rdh.AddRange(rProcessor.GenerateRDH(detail, receivedQty, null, null, null));
                    receivedQty = 0;
                    break;
                }
                // Otherwise the line takes its full open amount and the loop moves to the next
                // line with the rest.
                rdh.AddRange(rProcessor.GenerateRDH(detail, canBeReceived, null, null, null));
                receivedQty -= canBeReceived;
                if (receivedQty == 0)
                    break;
            }
            return rdh;
        }
    }
}
