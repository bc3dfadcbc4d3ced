/*
 * Adds a batch of detail lines to an existing receipt. Each line is checked and completed on its
 * own, and all accepted lines are saved in one commit. AddReceiptDetails first loads the receipt
 * and preloads owner SKUs, SKU rules, packs, locations and existing LPNs. It then fills each DTO
 * from the receipt, SKU and pack, converts its quantity to base units, gives it the next line
 * number and builds its detail, lot and udf entities, plus any new LPN. A line that throws is
 * reported as failed and skipped. If the commit fails, every line not yet reported is reported
 * with the commit error.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.IService;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using System;
using System.Linq.Expressions;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor.DataDefaultRule;
using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service
{

    public partial class InboundInfoService
    {

        /// <summary>
        /// Returns only failures (IS_OK "N"), so an empty list means every line was staged and
        /// committed. When maxLineId is null, numbering continues from the receipt's cached maximum
        /// line number.
        /// </summary>
        private List<SyncResult> AddReceiptDetails(string receiptId, List<ReceiptDetailEditDTO> details, IWmsWorkContext unity, ReceiptDetailOption options = null, decimal? maxLineId = null)
        {
            // Step added to the line number for each accepted line.
            int offset = 1;
            CacheReceiptInfo cacheReceipt = unity.Resolve<CacheReceiptInfo>();
            CacheOwnerInfo cacheOwner = unity.Resolve<CacheOwnerInfo>();
            CacheSysSetting cacheSysSetting = unity.Resolve<CacheSysSetting>();
            CacheLocationData cacheLocationData = unity.Resolve<CacheLocationData>();
            ISkuPackService skuPackService = unity.Resolve<ISkuPackService>();
            CrudRepositoryBase crudRepo = unity.Resolve<CrudRepositoryBase>();

            Dictionary<string, location> locationDict = new Dictionary<string, location>();

            // LPN IDs already handled in this batch, so each pallet is looked up or created once
            // even when several lines share it.
            HashSet<string> caheLpn = new HashSet<string>();

            // Entities are only collected during the loop. Nothing reaches the data context until
            // every line has been processed.
            IList<receipt_detail> receiptDetails = new List<receipt_detail>();
            IList<receipt_detail_lot> receiptDetailLots = new List<receipt_detail_lot>();
            IList<receipt_detail_udf> receiptDetailUdfs = new List<receipt_detail_udf>();
            IList<lpn> lpns = new List<lpn>();

            CommonMethod commonMethod = new CommonMethod();
            var u = UserSession.UserContext.GetLoginUser();

            var rst = new List<SyncResult>();

            // Set loads the receipt and its related parts into the cache. If the id is unknown,
            // Receipt is null, every detail fails with the receipt id in its message, and nothing
            // is saved.
            cacheReceipt.Set(receiptId);
            var receipt = cacheReceipt.Receipt;
            if (receipt == null)
            {
                foreach (var it in details)
                {
                    rst.Add(new SyncResult() { IS_OK = "N", DATA = it, DATA_ID = receiptId, ERROR_MSG = receiptId + C.R("InboundInfoService_000050")/*收货单不存在*/ });
                }
                return rst;
            }
            if (maxLineId == null)
            {
                maxLineId = cacheReceipt.MaxLineId;
            }

            // Distinct location and LPN IDs are gathered so they can be loaded in bulk. Existing
            // LPN rows are fetched in one query, and the loop later creates only the missing ones.
            var refLocs = details.Where(w => !string.IsNullOrEmpty(w.LOC)).Select(s => s.LOC).Distinct().ToList();
            var lpnids = details.Where(w => !string.IsNullOrEmpty(w.LPN_ID)).Select(s => s.LPN_ID).Distinct().ToList();
            IList<lpn> lpnCollection = new List<lpn>();
            if (lpnids.Count > 0)
            {
                lpnCollection = crudRepo.GetByQuery<lpn>(q => lpnids.Contains(q.LPN_ID));
            }

            // Settings must be registered for the owner before Get can read them.
            cacheSysSetting.Register(receipt.OWNER_ID, "SYS-10032", "SYS-10015");
            var hasAutoCalPrice = cacheSysSetting.Get("SYS-10032");

            var skus = details.Select(n => n.SKU_ID).Distinct().ToArray();
            var packIds = details.Select(n => n.PACK_ID).Distinct().ToList();
            // The SKU owner falls back to the receipt owner when empty. SKUs, rules and packs are
            // preloaded so the per-line lookups below can be served from these caches.
            var skuOwnerId = !string.IsNullOrEmpty(receipt.SKU_OWNER_ID) ? receipt.SKU_OWNER_ID : receipt.OWNER_ID;
            cacheOwner.AddSkus(skuOwnerId, skus);
            cacheOwner.AddSkuRules(skuOwnerId, skus);
            skuPackService.Register2(packIds);

            cacheLocationData.IsIgoneCase = true;
            cacheLocationData.RegisterIds(refLocs);

            // Receiving settings are initialised once per batch, and only when the options ask for
            // them.
            if (options != null && options.IsIncludeRpSetting)
            {
                InitOwnerRpSetting(unity, receipt.OWNER_ID, receipt.RECEIPT_TYPE_SC, receipt.RECEIPT_FROM_SC, false);
            }

            for (int i = 0; i < details.Count; i++)
            {

                var dto = details[i];
                // Any exception raised inside this block, business or otherwise, fails only the
                // current line; the loop then moves on to the next DTO.
                try
                {
                    dto.RECEIPT_ID = receiptId;
                    dto.WH_ID = receipt.WH_ID;

                    // Quantity is checked only when options are given and forbid zero. With null
                    // options, zero or negative quantities pass this check.
                    if (options != null && !options.AllowExpectedQtyZero && dto.EXPECTED_QTY <= 0) throw new BusinessException(C.R("InboundInfoService_000076"));


                    dto.RECEIPT_STATUS_SC = ReceiptStatus.New.ToString(); //新收货单，无需验价，因为表格内有计算

                    // A line's owner and SKU owner may be left empty to inherit the receipt's
                    // values. A different non-empty value rejects the line.
                    if (string.IsNullOrEmpty(dto.OWNER_ID))
                        dto.OWNER_ID = receipt.OWNER_ID;
                    else if (dto.OWNER_ID != receipt.OWNER_ID)
                        throw new BusinessException(C.R("BaseInfoService_000010") + dto.OWNER_ID + "," + C.R("InboundInfoService_000021"));

                    if (string.IsNullOrEmpty(dto.SKU_OWNER_ID))
                        dto.SKU_OWNER_ID = receipt.SKU_OWNER_ID;
                    else if (dto.SKU_OWNER_ID != receipt.SKU_OWNER_ID)
                        throw new BusinessException(C.R("InboundInfoService_000007") + dto.SKU_OWNER_ID + "," + C.R("InboundInfoService_000021"));

                    // The vendor name is copied only together with the vendor id, so a line that
                    // supplies its own vendor id keeps its own name.
                    if (string.IsNullOrEmpty(dto.VENDOR_ID))
                    {
                        dto.VENDOR_ID = receipt.VENDOR_ID;
                        dto.VENDOR_NAME = receipt.VENDOR_NAME;
                    }

                    if (string.IsNullOrEmpty(dto.PO_ID))
                        dto.PO_ID = receipt.PO_ID;

                    if (string.IsNullOrEmpty(dto.INBOUND_ID))
                        dto.INBOUND_ID = receipt.INBOUND_ID;

                    if (string.IsNullOrEmpty(dto.EXTERNAL_RECEIPT_ID))
                        dto.EXTERNAL_RECEIPT_ID = receipt.EXTERNAL_RECEIPT_ID;

                    // The SKU is looked up under the line's SKU owner. A missing SKU or one with
                    // IS_ACTIVE "N" rejects the line, so sku is non-null from here on.
                    var sku = cacheOwner.GetSku(dto.SKU_OWNER_ID, dto.SKU_ID, false);
                    if (sku != null)
                    {
                        if (sku.IS_ACTIVE == "N")
                        {
                            throw new BusinessException(sku.SKU_ID + C.R("VAS_000261")/*已停用*/);
                        }
                    }
                    else
                    {
                        throw new BusinessException(dto.SKU_ID + "," + C.R("VAS_000260")/*单品不存在*/);
                    }

                    // Owner and SKU id are overwritten with the stored values, so later lookups
                    // and saved rows use the SKU's own spelling.
                    dto.SKU_OWNER_ID = sku.OWNER_ID;
                    dto.SKU_ID = sku.SKU_ID;

                    if (!string.IsNullOrWhiteSpace(dto.LOC))
                    {
                        // Register must run before GetLocation, which returns the location just
                        // registered; an unknown code rejects the line.
                        cacheLocationData.Register(dto.LOC);
                        var loc = cacheLocationData.GetLocation();
                        if (loc == null) throw new BusinessException(dto.LOC + "," + C.R("InboundInfoService_000060")/*库位不存在*/);
                        dto.LOC = loc.LOC;
                    }

                    dto.SKU_NAME = string.IsNullOrEmpty(dto.SKU_NAME) ? sku.SKU_NAME : dto.SKU_NAME;
                    // Pack defaults to the SKU's pack, and both UOM fields default to the pack's
                    // EA unit.
                    dto.PACK_ID = string.IsNullOrEmpty(dto.PACK_ID) ? sku.PACK_ID : dto.PACK_ID;
                    skuPackService.Init(dto.PACK_ID);

                    if (!skuPackService.HasPack) throw new BusinessException(dto.PACK_ID + "," + C.R("VAS_000253")/*包装不存在*/);

                    dto.EA_UOM_ID = string.IsNullOrEmpty(dto.EA_UOM_ID) ? skuPackService.EAPack.UOM_ID : dto.EA_UOM_ID;
                    dto.UOM_ID = string.IsNullOrEmpty(dto.UOM_ID) ? skuPackService.EAPack.UOM_ID : dto.UOM_ID;

                    var uomPack = skuPackService.GetPackByUom(dto.UOM_ID);
                    // A null or zero pack quantity rejects the line, because the conversion below
                    // would otherwise set the quantity to zero.
                    if ((uomPack.PACK_QTY ?? 0) == 0)
                    {
                        throw new Exception(string.Format(C.R("InboundOrderService_Check4"), dto.SKU_ID, dto.PACK_ID, dto.UOM_ID) + C.R("InboundInfoService_000080"));
                    }

                    var packQty = uomPack.PACK_QTY ?? 0;
                    dto.PACK_QTY = packQty;
                    // The entered quantity is in the chosen unit and becomes base units here. For
                    // example, 3 of a unit with PACK_QTY 12 gives EXPECTED_QTY 36, which is also
                    // stored as ORIGINAL_QTY.
                    dto.EXPECTED_QTY = dto.EXPECTED_QTY * packQty;
                    dto.ORIGINAL_QTY = dto.EXPECTED_QTY;

                    var skuRule = cacheOwner.GetSkuRule(dto.SKU_OWNER_ID, dto.SKU_ID);

                    // A null or zero value counts as not supplied and is taken from the SKU, or
                    // for price from the rule's PO_PRICE. Totals use the converted quantity:
                    // GROSS_WGT 0.5 and EXPECTED_QTY 36 give TOTAL_GROSS_WGT 18.
                    dto.LENGTH = (dto.LENGTH ?? 0) != 0 ? dto.LENGTH : sku.LENGTH;
                    dto.WIDTH = (dto.WIDTH ?? 0) != 0 ? dto.WIDTH : sku.WIDTH;
                    dto.HEIGHT = (dto.HEIGHT ?? 0) != 0 ? dto.HEIGHT : sku.HEIGHT;
                    dto.VOLUME = (dto.VOLUME ?? 0) != 0 ? dto.VOLUME : sku.VOLUME;
                    dto.GROSS_WGT = (dto.GROSS_WGT ?? 0) != 0 ? dto.GROSS_WGT : sku.GROSS_WGT;
                    dto.NET_WGT = (dto.NET_WGT ?? 0) != 0 ? dto.NET_WGT : sku.NET_WGT;
                    dto.UNIT_PRICE = (dto.UNIT_PRICE ?? 0) != 0 ? dto.UNIT_PRICE : skuRule.PO_PRICE;
                    dto.TOTAL_GROSS_WGT = (dto.TOTAL_GROSS_WGT ?? 0) != 0 ? dto.TOTAL_GROSS_WGT : dto.GROSS_WGT * dto.EXPECTED_QTY;
                    dto.TOTAL_NET_WGT = (dto.TOTAL_NET_WGT ?? 0) != 0 ? dto.TOTAL_NET_WGT : dto.NET_WGT * dto.EXPECTED_QTY;
                    dto.TOTAL_VOLUME = (dto.TOTAL_VOLUME ?? 0) != 0 ? dto.TOTAL_VOLUME : dto.VOLUME * dto.EXPECTED_QTY;
                    dto.TOTAL_AMOUNT = (dto.TOTAL_AMOUNT ?? 0) != 0 ? dto.TOTAL_AMOUNT : dto.UNIT_PRICE * dto.EXPECTED_QTY;

                    // The status check runs inside the per-line try, so if the receipt is not New,
                    // every line fails with this message.
                    if (receipt.RECEIPT_STATUS_SC != ReceiptStatus.New)
                    {
                        throw new BusinessException(receiptId + C.R("InboundInfoService_000078")/*收货单状态不是[新建]状态,不能进行该操作*/);
                    }
                    //新收货单，无需验价，因为表格内有计算
                    CheckEditControl(
                        EnumEditControl.ReceiptDetailAdd,
                        null,
                        null
                        );

                    if (options != null && options.ImportSetting != null)
                    {
                        CommonMethod.CheckUpdateData("INSERT", options.ImportSetting);
                    }

                    // Numbering happens after validation, so a line rejected earlier uses no
                    // number. With maxLineId 10 and the second of three lines rejected, the others
                    // become 11 and 12.
                    maxLineId = maxLineId + offset;
                    dto.LINE_ID = maxLineId.Value;
                    dto.ORIGINAL_LINE_ID = dto.LINE_ID;

                    // The default-rule processor is given the detail, a receipt DTO merged from
                    // the receipt and its arrival, transport, partner and udf parts, and the SKU
                    // data. SetDataDefault is applied to the DTO only after all of these are set.
                    if (options != null && options.IsSetDefaultVal)
                    {
                        var pDefault = unity.Resolve<DataDefaultRuleInboundDetailProcessor>();
                        pDefault.Init(dto.OWNER_ID);
                        if (pDefault.HasSetting)
                        {
                            pDefault.SetReceiptDetailData(dto);
                            var receiptDto = new ReceiptEditDTO();
                            WmsAutoMapper.Mapper.Map(receipt, receiptDto);
                            WmsAutoMapper.Mapper.Map(cacheReceipt.ReceiptArrival, receiptDto);
                            WmsAutoMapper.Mapper.Map(cacheReceipt.ReceiptTransport, receiptDto);
                            WmsAutoMapper.Mapper.Map(cacheReceipt.ReceiptTradePartner, receiptDto);
                            WmsAutoMapper.Mapper.Map(cacheReceipt.ReceiptUdf, receiptDto);
                            receiptDto.OWNER_ID = receipt.OWNER_ID;
                            pDefault.SetReceiptData(receiptDto);

                            SkuEditDTO skuDto = null;
                            if (sku != null)
                            {
                                skuDto = WmsAutoMapper.Mapper.Map<sku, SkuEditDTO>(sku);
                                if (skuRule != null) WmsAutoMapper.Mapper.Map(skuRule, skuDto);
                                var skuUdf = cacheOwner.GetSkuUdf(dto.SKU_OWNER_ID, dto.SKU_ID);
                                if (skuUdf != null) WmsAutoMapper.Mapper.Map(skuUdf, skuDto);
                                var alias = cacheOwner.GetSkuAlias(sku.OWNER_ID, sku.SKU_ID);
                                if (alias != null) WmsAutoMapper.Mapper.Map(alias, skuDto);
                            }
                            pDefault.SetSkuData(skuDto);

                            pDefault.SetDataDefault(dto);
                        }
                    }

                    // The entity is mapped after defaults are applied so they are saved. A
                    // distribute status left at 0 becomes New.
                    receipt_detail newDetail = new receipt_detail();
                    WmsAutoMapper.Mapper.Map(dto, newDetail);
                    AutoFillModelData<receipt_detail>(newDetail);
                    CommonMethod.ConvertNULL(newDetail);
                    if (newDetail.DISTRIBUTE_STATUS_SC == 0)
                    {
                        newDetail.DISTRIBUTE_STATUS_SC = ProcessStatus.New;
                    }
                    receiptDetails.Add(newDetail);

                    // The lot row is mapped from the same DTO. Default lot attributes are applied
                    // only when the options request them, and IS_CHECK_MUSTLOT is set after
                    // AutoFillModelData.
                    receipt_detail_lot detailLot = new receipt_detail_lot();
                    WmsAutoMapper.Mapper.Map(dto, detailLot);

                    if (options != null && options.IsSetDefaultLotAttr)
                    {
                        CommonMethod.SetLotAttrDefault(unity, detailLot, "IN", newDetail.SKU_OWNER_ID, newDetail.OWNER_ID, newDetail.SKU_ID);
                    }

                    AutoFillModelData<receipt_detail_lot>(detailLot);
                    detailLot.IS_CHECK_MUSTLOT = "Y";
                    receiptDetailLots.Add(detailLot);

                    receipt_detail_udf detailUdf = new receipt_detail_udf();
                    WmsAutoMapper.Mapper.Map(dto, detailUdf);
                    AutoFillModelData<receipt_detail_udf>(detailUdf);
                    receiptDetailUdfs.Add(detailUdf);

                    //记录LPN，后续批量插入
                    if (!string.IsNullOrEmpty(newDetail.LPN_ID) && newDetail.LPN_ID != DataNull.TheNull && !caheLpn.Contains(newDetail.LPN_ID))
                    {
                        // Only LPN IDs that are non-empty, not DataNull.TheNull and not yet seen
                        // in this batch reach here. A new LPN with zero quantity is created only
                        // when none exists in the database, and the id is remembered either way.
                        var lpn = lpnCollection.FirstOrDefault(f => f.LPN_ID == newDetail.LPN_ID);
                        if (lpn == null)
                        {
                            lpn = new lpn();
                            lpn.LPN_ID = newDetail.LPN_ID;
                            lpn.INV_QTY = 0;
                            lpn.STATUS = "OK";
                            lpn.IS_ACTIVE = "Y";
                            AutoFillModelData<lpn>(lpn);
                            lpns.Add(lpn);
                        }
                        caheLpn.Add(newDetail.LPN_ID);
                    }
                }
                catch (Exception e)
                {
                    // Failed lines carry the DTO and the message but no DATA_ID; continue goes on
                    // to the next detail.
                    rst.Add(new SyncResult() { IS_OK = "N", DATA = dto, ERROR_MSG = e.Message });
                    continue;
                }
            }

            // All staged rows from the four lists are added to the context and saved by a single
            // Commit, so they are stored together or not at all.
            var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
            if (receiptDetails.Count > 0)
                uow.DataContext.receipt_detail.AddRange(receiptDetails);
            if (receiptDetailLots.Count > 0)
                uow.DataContext.receipt_detail_lot.AddRange(receiptDetailLots);
            if (receiptDetailUdfs.Count > 0)
                uow.DataContext.receipt_detail_udf.AddRange(receiptDetailUdfs);
            if (lpns.Count > 0)
                uow.DataContext.lpns.AddRange(lpns);

            try
            {
                uow.Commit(true);
            }
            catch (Exception e)
            {
                // On commit failure, every detail not already reported is added with the commit
                // error. Lines that failed validation earlier are not listed twice.
                rst.AddRange(details.Except(rst.Select(n => n.DATA as ReceiptDetailEditDTO)).Select(n => new SyncResult() { IS_OK = "N", DATA = n, ERROR_MSG = e.Message }).ToList());
            }
            return rst;
        }
    }
}
