/*
 * Handles serial numbers for a warehouse's receiving, putaway, moving, picking, review, shipping
 * and their cancellations. Callers first call Init with owner and SKU, then hand over the work set
 * through SetProcessData or SetSerialsProcessData. Those calls fill instance fields such as
 * serialNos, serials, serials2 and the shipping lists, which Receiving, Pick, Reveiw, Shipping,
 * ShippingNew and Move read later, so the setter for an operation must run before it. The
 * GenerateDetails overloads turn receipt rows, pick rows or carton maps into detail lists, and
 * CheckQtyMatch throws BusinessException when quantities and serial counts differ.
 * Inventory-serial state lives in an InvSerialService built in the constructor, and this class
 * calls Commit itself only in PutawayNew and Move.
 */
using Autofac;
using Dapper;
using FluentFTP.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quantum;
using Quantum.FrameWork;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Cloud;
using SCM.Contract.ConvertValue;
using SCM.Contract.WebWork;
using SCM.Contract.WebWork.IService;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Command;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Rule;
using SCM.WMS7.Service.Common.Send;
using SCM.WMS7.Service.Inv;
using System;
using System.Collections.Generic;
using System.Linq;
using static Quantum.FrameWorkCore.WebUI.C;

namespace SCM.WMS7.Service.Common.Processor.Serial
{
    public partial class SerialServiceNew
    {
        /// <summary>
        /// Work context that supplies the unit of work, owner cache, repository and message tool;
        /// it is also passed on to InvSerialService and AutoFillModelData.
        /// </summary>
        private readonly Quantum.Framework.IWmsWorkContext unity;
        /// <summary>
        /// Inserts and updates are queued here; PutawayNew and Move are the only methods here that
        /// commit them.
        /// </summary>
        private readonly UnitOfWorkWrap<scmwmsContext> unitofWork;
        /// <summary>
        /// Cache queried for SKU rules and SKU names by an (owner, SKU) pair.
        /// </summary>
        private CacheOwnerInfo ownerInfo;

        /// <summary>
        /// Holds its own loaded inventory serials and filter. Many methods here load its process
        /// data first and then call its checks and status changes, so the order of those calls
        /// matters.
        /// </summary>
        private readonly InvSerialService invSerialService;

        public SerialServiceNew(Quantum.Framework.IWmsWorkContext unity)
        {
            this.unity = unity;
            // Dependencies are resolved once per instance; repo is assigned here as well, although
            // its field is declared further down.
            this.unitofWork = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            this.ownerInfo = unity.Resolve<CacheOwnerInfo>();
            this.invSerialService = new InvSerialService(unity);
            this.repo = unity.Resolve<CrudRepositoryBase>();
        }

        /// <summary>With the current work context.</summary>
        public SerialServiceNew() : this(Quantum.Framework.QuantumContexts.Context.GetCurrentWorkContxt<Quantum.Framework.IWmsWorkContext>())
        {
        }

        /// <summary>
        /// Used for queries on entity tables and for the deletes in
        /// CancelShippingSerialDetailHistory.
        /// </summary>
        private CrudRepositoryBase repo;

        /// <summary>
        /// Receipt-side details set by SetProcessData(List&lt;SerialDetail&gt;); Receiving and
        /// CreateReceiptDetailHistory read them and throw if they were never set.
        /// </summary>
        List<SerialDetail> serials;

        /// <summary>
        /// Outbound details; when they are set, Pick and Reveiw also write shipping serial history
        /// from them.
        /// </summary>
        List<OutboundSerialDetail> serials2;

        /// <summary>
        /// Shipping serial history rows that Shipping, ShippingNew and CheckShippingSerialMatch
        /// check and mark Shipped.
        /// </summary>
        List<shipping_serial_detail_history> shippingSerialHistories;

        /// <summary>
        /// Interface-based shipping serial rows, checked with CheckShippingSerialMatch2 and marked
        /// Shipped in Shipping.
        /// </summary>
        List<Model.ShippingSerialDetail.IShippingSerialDetail> shippingSerialDetails;

        /// <summary>
        /// Shipping rows set by SetProcessData(List&lt;shipping_detail_history&gt;); only
        /// ShippingNew and CheckShippingSerial read them.
        /// </summary>
        List<shipping_detail_history> shippingHistories;

        /// <summary>
        /// Current serial numbers. The SetProcessData overloads store them only after the duplicate
        /// check passes; the pick-based GenerateDetails stores them without that check.
        /// </summary>
        List<string> serialNos;

        /// <summary>
        /// Owner used for SKU cache lookups; Init falls back to ownerId when none is given.
        /// </summary>
        string skuOwnerId;

        string ownerId;

        private string skuId;

        List<SerialLot> lots;

        SerialOptions options;

        /// <summary>
        /// Optional; when set, CreateShippingSerialDetailHistory calls Valid on it after
        /// InvSerialService's checks.
        /// </summary>
        IValidation<InvSerialService> validation;

        /// <summary>
        /// When true, this flag is forwarded to InvSerialService before Pick and Shipping. Shipping
        /// history is then built from pick rows instead of inventory serials.
        /// </summary>
        bool isNotCheckInvSerialStatus;

        /// <summary>
        /// Putaway of received serials: the serials of the receiving rows (receipt_detail_history
        /// GUIDs) still at the row's receiving location move to toLoc, row by row, until qty (their
        /// pack quantities, 1 each when none) is moved; the changes are committed.
        /// </summary>
        public void PutawayNew(List<string> receivingGuids, string toLoc, decimal qty)
        {
            // Counts down by whole pack quantities, so the last serial can overshoot. With qty 5
            // and packs 2, 2, 2, three serials move and remainQty ends at -1.
            var remainQty = qty;
            // Rows are processed in the order the repository returns them, which decides which
            // serials move first.
            var rdhs = repo.GetByQuery<receipt_detail_history>(n => receivingGuids.Contains(n.GUID));
            foreach (var rdh in rdhs)
            {
                if (remainQty <= 0)
                {
                    break;
                }
                // Only serials still at the row's receiving location are selected, so serials
                // already put away are not moved again.
                var serialsAtLoc = repo.GetByQuery<inv_serial>(n => n.RECEIPT_ID == rdh.RECEIPT_ID && n.RECEIPT_LINE_ID == rdh.RECEIPT_LINE_ID && n.LOC == rdh.LOC);
                foreach (var serial in serialsAtLoc)
                {
                    if (remainQty <= 0)
                    {
                        break;
                    }
                    serial.LOC = toLoc;
                    CommonMethod.AutoFillModelData(serial, unity);
                    unitofWork.Update(serial);
                    // A PACK_QTY that is null or 0 counts as one unit.
                    remainQty -= serial.PACK_QTY.GetValueOrDefault() > 0 ? serial.PACK_QTY.Value : 1;
                }
            }
            // One Commit covers every update queued in both loops.
            unitofWork.Commit();
        }

        /// <summary>
        /// The putaway of received serials under the older name (see PutawayNew).
        /// </summary>
        public void Putaway(List<string> receivingGuids, string toLoc, decimal qty)
        {
            PutawayNew(receivingGuids, toLoc, qty);
        }

        public void SetOptions(SerialOptions options)
        {
            this.options = options;
        }

        public void SetValidition(IValidation<InvSerialService> validation)
        {
            this.validation = validation;
        }

        /// <summary>
        /// 初始化,设置当前货主，SKU
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="skuId"></param>
        public void Init(string ownerId, string skuId, string skuOwnerId = null)
        {
            // Must run before the generate, check and operation methods, which all read these
            // fields.
            this.ownerId = ownerId;
            this.skuId = skuId;
            // A null skuOwnerId falls back to ownerId. InvSerialService is initialised with
            // ownerId, not with skuOwnerId.
            this.skuOwnerId = skuOwnerId ?? ownerId;
            this.invSerialService.Init(ownerId, skuId);
        }

        /// <summary>
        /// 检查SKU是不是启用序列号
        /// </summary>
        /// <returns></returns>
        public bool IsSerialSku()
        {
            // A SKU without a rule counts as not serial-managed; only the exact value "Y" enables
            // serials.
            var skuRule = ownerInfo.GetSkuRule(skuOwnerId, skuId);
            return skuRule != null && skuRule.IS_SERIAL == "Y";
        }

        /// <summary>
        /// 根据订单获取待发中的序列号
        /// </summary>
        /// <param name="shippingOrderIds"></param>
        /// <returns></returns>
        public List<shipping_serial_detail_history> GetOrderWaitingShippingHistories(List<string> shippingOrderIds)
        {
            // Any status other than Shipped counts as waiting.
            return repo.GetByQuery<shipping_serial_detail_history>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID) &&
            n.SHIPPING_SERIAL_STATUS != ShippingOrderSerialStatus.Shipped);
        }

        /// <summary>
        /// 获取订单货品待发货的序列号
        /// </summary>
        /// <param name="historys"></param>
        /// <returns></returns>
        public List<shipping_serial_detail_history> GetOrderWaitingShippingHistories(List<shipping_detail_history> historys)
        {
            // Orders and SKUs are matched independently. A serial of SKU A on order 2 is returned
            // even if the histories pair A only with order 1, and no status filter is applied
            // here.
            var orderIds = historys.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
            var skuids = historys.Select(s => s.SKU_ID).Distinct().ToList();

            return repo.GetByQuery<shipping_serial_detail_history>(n => orderIds.Contains(n.SHIPPING_ORDER_ID) &&
               skuids.Contains(n.SKU_ID));
        }

        /// <summary>
        /// 根据收货上架历史生成序列号历史
        /// </summary>
        /// <param name="rdhs"></param>
        /// <param name="serialNoWithPackQty"></param>
        /// <param name="serialFrom"></param>
        /// <returns></returns>
        public List<SerialDetail> GenerateDetails(List<receipt_detail_history> rdhs,
            Dictionary<string, decimal> serialNoWithPackQty, UDFSettingDTO udf = null, string serialFrom = null)
        {
            // Zero pack quantities become 1 in the caller's own dictionary before summing, so each
            // such serial counts as one unit here and afterwards.
            SetDefaultPackQty(serialNoWithPackQty);
            // The total received quantity must equal the total of pack quantities, or a
            // BusinessException is thrown before any detail is built.
            CheckQtyMatch(rdhs.Sum(n => n.RECEIVED_QTY).GetValueOrDefault(), serialNoWithPackQty, R("收货"));

            var details = new List<SerialDetail>();

            foreach (var rdh in rdhs)
            {
                // Units of this receipt row that are not yet covered by a serial.
                var surplusQty = rdh.RECEIVED_QTY.Value;
                // Example with rows of 5 and 1 and serials A:3, B:2, C:1 in that order. For row 1
                // there is no exact match for 5, so the first pack below 5 is taken (A), leaving
                // 2. B then matches exactly. For row 2, C matches 1 exactly.
                do
                {
                    // 1. 获取数量相同的序列号
                    var serialNo = serialNoWithPackQty.FirstOrDefault(n => n.Value == surplusQty).Key;
                    // 2. 获取数量小于收货数量的序列号
                    if (serialNo == null)
                    {
                        serialNo = (serialNoWithPackQty.FirstOrDefault(n => n.Value < surplusQty).Key);
                    }
                    // 3. 获取数量最小的序列号
                    if (serialNo == null)
                    {
                        // Reached only when every remaining pack is larger than the surplus. The
                        // smallest pack is then assigned whole to this row.
                        serialNo = serialNoWithPackQty.OrderBy(n => n.Value).First().Key;
                    }
                    var packQty = serialNoWithPackQty[serialNo];
                    var serialDetail = rdh.Map<receipt_detail_history, SerialDetail>();
                    serialDetail.SERIAL_NO = serialNo;
                    serialDetail.REFERENCE_GUID = rdh.GUID;
                    // Looked up with the same key on every pass; the result does not depend on the
                    // row.
                    var sku = ownerInfo.GetSku(skuOwnerId, skuId);
                    serialDetail.OWNER_ID = ownerId;
                    serialDetail.SKU_ID = skuId;
                    serialDetail.SKU_NAME = sku?.SKU_NAME;
                    serialDetail.LOT = rdh.Map<receipt_detail_history, LotAttributeDTO>();
                    serialDetail.INV = new InvKeyDTO(rdh.LOT, rdh.LOC, rdh.LPN_ID, rdh.CASE_ID);
                    serialDetail.INV.KEY_LOT = rdh.KEY_LOT;
                    serialDetail.UDF = udf;
                    serialDetail.SERIAL_FROM = serialFrom;
                    serialDetail.PACK_QTY = packQty;
                    details.Add(serialDetail);
                    // Math.Min keeps the surplus from going below zero when a larger pack was
                    // assigned.
                    surplusQty = surplusQty - Math.Min(packQty, surplusQty);
                    //  移除已经分配的序列
                    serialNoWithPackQty.Remove(serialNo);

                } while (surplusQty != 0 && serialNoWithPackQty.Count != 0);

                // Once every serial is used, later rows get no details.
                if (serialNoWithPackQty.Count == 0)
                {
                    break;
                }
            }
            return details;
        }

        private static void SetDefaultPackQty(Dictionary<string, decimal> serialNoWithPackQty)
        {
            // The keys are copied to a list first, so values can be replaced while looping.
            var keys = serialNoWithPackQty.Keys.ToList();
            foreach (var key in keys)
            {
                if (serialNoWithPackQty[key] == 0)
                {
                    serialNoWithPackQty[key] = 1;
                }
            }
        }

        /// <summary>
        /// 根据收货上架历史生成序列号历史
        /// </summary>
        public List<SerialDetail> GenerateDetails(List<receipt_detail_history> rdhs, List<string> serialNos, UDFSettingDTO udf = null, string serialFrom = null)
        {
            // Each serial number counts as one unit here, and no PACK_QTY is set on the details.
            CheckQtyMatch(rdhs.Sum(n => n.RECEIVED_QTY).GetValueOrDefault(), serialNos, R("收货"));

            var details = new List<SerialDetail>();

            var serialNoIndex = 0;
            foreach (var rdh in rdhs)
            {
                // Serials are handed out in list order, one per received unit. Rows of 2 and 1
                // with [a, b, c] give a and b to the first row and c to the second. Each row must
                // have RECEIVED_QTY.
                for (var i = 0; i < rdh.RECEIVED_QTY.Value; i++)
                {
                    var serialDetail = rdh.Map<receipt_detail_history, SerialDetail>();
                    serialDetail.SERIAL_NO = serialNos[serialNoIndex++];
                    serialDetail.REFERENCE_GUID = rdh.GUID;

                    var sku = ownerInfo.GetSku(skuOwnerId, skuId);
                    serialDetail.OWNER_ID = ownerId;
                    serialDetail.SKU_ID = skuId;
                    serialDetail.SKU_NAME = sku?.SKU_NAME;

                    serialDetail.LOT = rdh.Map<receipt_detail_history, LotAttributeDTO>();

                    serialDetail.INV = new InvKeyDTO(rdh.LOT, rdh.LOC, rdh.LPN_ID, rdh.CASE_ID);
                    serialDetail.INV.KEY_LOT = rdh.KEY_LOT;

                    serialDetail.SERIAL_FROM = serialFrom;
                    serialDetail.UDF = udf;
                    details.Add(serialDetail);
                }
            }
            return details;
        }

        /// <summary>
        /// 根据单条批次上架生成序列号历史
        /// </summary>
        public List<SerialDetail> GenerateDetails(receipt_detail_history rdh, List<receipt_serial_detail> receiptSerialDetails, UDFSettingDTO udf = null)
        {
            var details = new List<SerialDetail>();
            // No quantity check is made here; one detail is created per receipt serial row, and
            // the SKU is looked up once for all of them.
            var sku = ownerInfo.GetSku(skuOwnerId, skuId);

            foreach (var receiptSerialDetail in receiptSerialDetails)
            {
                var serialDetail = rdh.Map<receipt_detail_history, SerialDetail>();
                serialDetail.SERIAL_NO = receiptSerialDetail.SERIAL_NO;
                serialDetail.REFERENCE_GUID = rdh.GUID;

                serialDetail.OWNER_ID = ownerId;
                serialDetail.SKU_ID = skuId;
                serialDetail.SKU_NAME = sku?.SKU_NAME;

                serialDetail.LOT = rdh.Map<receipt_detail_history, LotAttributeDTO>();

                serialDetail.INV = new InvKeyDTO(rdh.LOT, rdh.LOC, rdh.LPN_ID, rdh.CASE_ID);
                serialDetail.INV.KEY_LOT = rdh.KEY_LOT;
                // A null or non-positive PACK_QTY becomes 1, because a comparison with null is
                // false.
                serialDetail.PACK_QTY = receiptSerialDetail.PACK_QTY > 0 ? receiptSerialDetail.PACK_QTY.Value : 1;
                serialDetail.UDF = udf;
                details.Add(serialDetail);
            }
            return details;
        }

        /// <summary>
        /// 设置处理逻辑
        /// </summary>
        public void SetProcessData(List<SerialDetail> serials)
        {
            // The duplicate check runs first, so the details are stored only when it passes.
            SetProcessData(serials.Select(n => n.SERIAL_NO).ToList());

            this.serials = serials;
        }

        /// <summary>
        /// 设置处理逻辑
        /// </summary>
        public void SetProcessData(List<OutboundSerialDetail> serials)
        {
            SetProcessData(serials.Select(n => n.SERIAL_NO).ToList());

            this.serials2 = serials;
        }

        /// <summary>
        /// 设置处理逻辑
        /// </summary>
        public void SetProcessData(List<shipping_detail_history> historys)
        {
            // Only stores the rows; serialNos and the duplicate check are untouched.
            this.shippingHistories = historys;
        }

        /// <summary>
        /// 设置处理逻辑
        /// </summary>
        public void SetProcessData(List<shipping_serial_detail_history> serials)
        {
            SetProcessData(serials.Select(n => n.SERIAL_NO).ToList());

            this.shippingSerialHistories = serials;
        }

        /// <summary>
        /// 设置处理逻辑
        /// </summary>
        /// <param name="serials"></param>
        public void SetProcessData(List<Model.ShippingSerialDetail.IShippingSerialDetail> serials)
        {
            SetProcessData(serials.Select(n => n.GetSerialNo()).ToList());

            this.shippingSerialDetails = serials;
        }

        /// <summary>
        /// 设置处理逻辑
        /// </summary>
        public void SetProcessData(List<string> serialNos)
        {
            // Throws a BusinessException that names every repeated serial number; serialNos stays
            // unchanged in that case.
            CheckDuplicate(serialNos);

            this.serialNos = serialNos;
        }

        public void SetSerialsProcessData(List<string> serialNos, string ownerId = null, string skuId = null)
        {
            // Forwards to InvSerialService, which loads its own data with the optional owner and
            // SKU.
            invSerialService.SetSerialsProcessData(serialNos, ownerId, skuId);
        }

        public void SetSerialsProcessData(List<string> serialNos)
        {
            // Loads the inventory serials here by serial number only and hands them to
            // InvSerialService.
            invSerialService.SetSerialsProcessData(serialNos, GetInvsSerials(serialNos));
        }

        List<inv_serial> GetInvsSerials(List<string> serialNos)
        {
            // The query has no owner or SKU filter, so matching serials of any owner are returned.
            return repo.GetByQuery<inv_serial>(w => serialNos.Contains(w.SERIAL_NO));
        }

        public void CheckInvSerialExists(List<string> serialNos)
        {
            this.invSerialService.CheckInvSerialExists(serialNos);
        }

        /// <summary>
        /// 根据调整批次拣货明细生成出库明细
        /// </summary>
        public List<OutboundSerialDetail> GenerateDetails(string shippingOrderId, Dictionary<shipping_pick_detail, decimal> picks, List<string> serialNos,
            List<string> lotMatchFields, UDFSettingDTO udf = null)
        {
            // Each serial is turned into a pack quantity equal to its number of occurrences, so
            // [x, x, y] becomes {x:2, y:1}; serialNos is stored without a duplicate check.
            this.serialNos = serialNos;

            return GenerateOrderDetails(shippingOrderId, picks, serialNos.GroupBy(n => n).ToDictionary(n => n.Key, n => (decimal)n.Count()),
                lotMatchFields, udf);
        }

        /// <summary>
        /// 根据包装箱生成出库明细
        /// </summary>
        public List<OutboundSerialDetail> GenerateDetails(string shippingOrderId, Dictionary<string, shipping_packing_detail_list> serialNos,
            decimal reviewQty, UDFSettingDTO udf = null)
        {
            // The map is keyed by serial number, and its value is the packing row whose carton
            // number goes onto the detail.
            var details = new List<OutboundSerialDetail>();
            var keys = serialNos.Keys.ToList();

            // InvSerialService is loaded for the current owner and SKU, and every serial must
            // exist there before the quantity check runs.
            invSerialService.SetSerialsProcessData(keys, ownerId: ownerId, skuId: skuId);
            invSerialService.CheckInvSerialExists(keys);

            // With conversion on, the review quantity is compared with the sum of pack quantities.
            // When ConvertEaQty returns 0 the check is skipped.
            CheckQtyMatch(reviewQty, serialNos.Keys.ToList(), R("复核"), true);
            details.AddRange(serialNos.Select(n => new OutboundSerialDetail
            {
                INV = invSerialService.InvSerials.FirstOrDefault(f => f.SERIAL_NO == n.Key),
                SHIPPING_ORDER_ID = shippingOrderId,
                CARTON_NO = n.Value.CARTON_NO,
                SERIAL_NO = n.Key,
                UDF = udf
            }));
            return details;
        }

        /// <summary>
        /// 拣货明细及拣货数量转为序列号批次(批属性、订单行、拣货ID、数量)
        /// </summary>
        private List<SerialLot> BuildSerialLots(Dictionary<shipping_pick_detail, decimal> picks)
        {
            // Lot attributes for all picks are loaded in one query. A pick with a null LOT, or a
            // LOT not found, gets a null Lot.
            var lotIds = picks.Keys.Select(n => n.LOT).Distinct().ToList();
            var lots = repo.GetByQuery<lot_attribute>(n => lotIds.Contains(n.LOT)).ToDictionary(n => n.LOT);
            // SerialQty is the picked quantity cast to int, which truncates fractions; a pick of
            // 2.7 counts as 2.
            return picks.Select(n => new SerialLot
            {
                Lot = n.Key.LOT != null && lots.TryGetValue(n.Key.LOT, out var lot) ? lot : null,
                OrderLineId = n.Key.ORDER_LINE_ID.GetValueOrDefault(),
                ReferenceId = n.Key.PICK_ID,
                SerialQty = (int)n.Value
            }).ToList();
        }

        /// <summary>
        /// 根据拣货明细及拣货数量生成出库明细(按批属性匹配库存序列号)
        /// </summary>
        public List<OutboundSerialDetail> GenerateOrderDetails(string shippingOrderId, Dictionary<shipping_pick_detail, decimal> picks, Dictionary<string, decimal> serialNosWithPackQty, List<string> lotMatchFields, UDFSettingDTO udf = null)
        {
            // Converts the picks to SerialLot entries and matches them against inventory serials
            // by lot attributes.
            return GenerateOrderDetails(shippingOrderId, BuildSerialLots(picks), serialNosWithPackQty, lotMatchFields, udf);
        }

        /// <summary>
        /// 不校验库存序列号: 按拣货明细顺序把序列号(连同箱数量)分给各拣货行
        /// </summary>
        public List<OutboundSerialDetail> GenerateDetailsNoInvSerial(string shippingOrderId, Dictionary<shipping_pick_detail, decimal> picks, Dictionary<string, decimal> serialNosWithPackQty, UDFSettingDTO udf = null)
        {
            // The pick total must equal the total of pack quantities before any serial is
            // assigned.
            CheckQtyMatch(picks.Values.Sum(), serialNosWithPackQty, R("拣货"));
            var details = new List<OutboundSerialDetail>();
            var serials = serialNosWithPackQty.ToList();
            int index = 0;
            // Serials are handed out in dictionary order until each pick's quantity is covered.
            // Picks of 3 and 2 with a:2, b:1, c:2 give a and b to the first pick and c to the
            // second; a pack that overshoots leaves remain negative.
            foreach (var pick in picks)
            {
                decimal remain = pick.Value;
                // The index guard stops assignment once the serials run out, even if the remaining
                // picks are uncovered.
                while (remain > 0 && index < serials.Count)
                {
                    var serial = serials[index++];
                    details.Add(new OutboundSerialDetail
                    {
                        SHIPPING_ORDER_ID = shippingOrderId,
                        ORDER_LINE_ID = pick.Key.ORDER_LINE_ID,
                        REFERENCE_GUID = pick.Key.PICK_ID,
                        PickInfo = pick.Key,
                        SERIAL_NO = serial.Key,
                        PACK_QTY = serial.Value,
                        UDF = udf
                    });
                    remain -= serial.Value;
                }
            }
            return details;
        }

        /// <summary>
        /// 根据调整批次拣货明细生成出库明细
        /// </summary>
        public List<OutboundSerialDetail> GenerateOrderDetails(string shippingOrderId, List<SerialLot> lots, Dictionary<string, decimal> serialNosWithPackQty, List<string> lotMatchFields, UDFSettingDTO udf = null)
        {
            // The total SerialQty of the lots must equal the total of pack quantities.
            CheckQtyMatch(lots.Sum(n => n.SerialQty), serialNosWithPackQty, R("拣货"));

            var details = new List<OutboundSerialDetail>();
            var serialNos = serialNosWithPackQty.Keys.ToList();
            // MatchLot returns pairs whose key is the matched inventory serial and whose value is
            // the lot it was assigned to; each pair becomes one detail below.
            var serials = invSerialService.MatchLot(lots, serialNos, lotMatchFields.ToArray());

            details.AddRange(serials.Select(n => new OutboundSerialDetail
            {
                INV = n.Key,
                SHIPPING_ORDER_ID = shippingOrderId,
                ORDER_LINE_ID = n.Value.OrderLineId,
                REFERENCE_GUID = n.Value.ReferenceId,
                SERIAL_NO = n.Key.SERIAL_NO,
                UDF = udf,
                PACK_QTY = n.Key.PACK_QTY.GetValueOrDefault()
            }));
            // Throws when the matched pack total differs from the requested one, naming the serial
            // numbers that got no detail.
            CheckLotMatch(serialNosWithPackQty, details);
            return details;
        }

        /// <summary>
        /// 根据调整批次拣货明细生成出库明细
        /// </summary>
        public List<OutboundSerialDetail> GenerateDetails(string shippingOrderId, List<SerialLot> lots, List<string> serialNos,
             UDFSettingDTO udf = null)
        {
            // Serials are handed out in list order, SerialQty per lot. INV is looked up only among
            // inventory serials of that lot's SKU, and every lot must carry a Lot.
            CheckQtyMatch(lots.Sum(n => n.SerialQty), serialNos, R("拣货"));

            var details = new List<OutboundSerialDetail>();
            var invSerials = new List<inv_serial>();

            invSerialService.SetSerialsProcessData(serialNos, ownerId: ownerId, skuId: skuId);
            invSerials.AddRange(invSerialService.InvSerials);

            var serialNoIndex = 0;
            foreach (var lot in lots)
            {
                var skuSerials = invSerials.Where(w => w.SKU_ID == lot.Lot.SKU_ID).ToList();
                var skuSerialNos = skuSerials.Select(s => s.SERIAL_NO).ToList();

                for (var i = 0; i < lot.SerialQty; i++)
                {
                    var serialNo = serialNos[serialNoIndex++];
                    details.Add(new OutboundSerialDetail
                    {
                        INV = skuSerials.FirstOrDefault(f => f.SERIAL_NO == serialNo),
                        SHIPPING_ORDER_ID = shippingOrderId,
                        ORDER_LINE_ID = lot.OrderLineId,
                        REFERENCE_GUID = lot.ReferenceId,
                        SERIAL_NO = serialNo,
                        UDF = udf
                    });
                }
                // After each lot, all inventory serials of its SKU are removed, so a later lot of
                // the same SKU finds none and its details get a null INV.
                invSerials.RemoveAll(a => skuSerialNos.Contains(a.SERIAL_NO));
            }
            CheckLotMatch(serialNos, details);
            return details;
        }

        static private void CheckLotMatch(List<string> serialNos, List<OutboundSerialDetail> details)
        {
            // A count mismatch throws a BusinessException that names the serial numbers without a
            // detail.
            if (details.Count != serialNos.Count)
            {
                var noMatchNos = serialNos.Except(details.Select(n => n.SERIAL_NO)).ToList();
                throw new BusinessException(string.Format(R("序列号[{0}]批次不匹配"), noMatchNos.Plain()));
            }
        }

        static private void CheckLotMatch(Dictionary<string, decimal> serialNosWithPackQty, List<OutboundSerialDetail> details)
        {
            // Totals are compared by pack quantity rather than by count, so one serial of pack 2
            // balances two serials of pack 1.
            if (details.Sum(n => n.PACK_QTY) != serialNosWithPackQty.Sum(n => n.Value))
            {
                var noMatchNos = serialNosWithPackQty.Keys.Except(details.Select(n => n.SERIAL_NO)).ToList();
                throw new BusinessException(string.Format(R("序列号[{0}]批次不匹配"), noMatchNos.Plain()));
            }
        }

        public void SetLot(List<SerialLot> lots)
        {
            this.lots = lots;
        }

        void CheckDuplicate(List<string> serialNos)
        {
            // Throws only when duplicates exist, and then lists each repeated value once.
            if (serialNos.Distinct().Count() != serialNos.Count)
            {
                var duplicateSerialNos = serialNos.GroupBy(n => n).Where(n => n.Count() > 1).Select(n => n.Key).ToList();
                throw new BusinessException(string.Format(R("{0}[{1}]重复"), R("SERIAL_NO"), duplicateSerialNos.Plain()));
            }
        }

        #region 基本操作

        public void Receiving()
        {
            // History rows are queued first, then inventory serials are created from the same
            // details, then receipt serial rows are marked received.
            // SetProcessData(List<SerialDetail>) must have run first.
            CreateReceiptDetailHistory();

            this.invSerialService.Create(serials);

            UpdateReceiptSerialDetailReceiving(serials.Select(x => x.SERIAL_NO).ToList());
        }

        /// <summary>
        /// 修改收货序列号明细状态为已收货
        /// </summary>
        /// <param name="serialNos"></param>
        void UpdateReceiptSerialDetailReceiving(List<string> serialNos)
        {
            var queryModel = new QueryModel();
            // The only condition is SERIAL_NO, so matching rows of any receipt get the received
            // status in one batch update.
            queryModel.Items.Add(new ConditionItem { Field = "SERIAL_NO", Method = QueryMethod.Any, Value = serialNos });
            unitofWork.BatchUpdate<receipt_serial_detail>(queryModel, x => new receipt_serial_detail
            {
                SERIAL_STATUS = (int)ReciptSerialDetailStatusCodeType.Recieved
            });

        }

        public void SetIsNotCheckInvSerialStatus(bool isNotCheckInvSerialStatus)
        {
            this.isNotCheckInvSerialStatus = isNotCheckInvSerialStatus;
        }

        void CreateReceiptDetailHistory()
        {
            // Keyed by serial number so each mapped history can find its source detail; duplicate
            // serial numbers make ToDictionary throw.
            var serialNuls = serials.ToDictionary(n => n.SERIAL_NO, n => n);
            var historys = WmsAutoMapper.Mapper.Map<List<SerialDetail>, List<receipt_serial_detail_history>>(serials);

            var baseService = new BaseService();

            foreach (var history in historys)
            {
                // Each history gets a new id, the received status, and a link to its receipt row
                // through REFERENCE_GUID.
                history.SERIAL_GUID = GenrateId();
                history.RECEIPT_SERIAL_STATUS = (int)ReciptSerialDetailStatusCodeType.Recieved;
                history.RDH_GUID = serialNuls[history.SERIAL_NO].REFERENCE_GUID;

                // Lot attributes, inventory key and, when present, UDF values with the "RSDH_"
                // prefix are copied onto the history.
                history.Extend(serialNuls[history.SERIAL_NO].LOT);
                history.Extend(serialNuls[history.SERIAL_NO].INV);
                var udf = serialNuls[history.SERIAL_NO].UDF;
                if (udf != null)
                {
                    history.Extend(udf, "RSDH_");
                }

                baseService.AutoFillModelData(history);
            }

            // Queued for insert only; nothing is committed here.
            unitofWork.Insert(historys);
        }

        #endregion

        string GenrateId()
        {
            return CommonMethod.GenerateGUID();
        }


        /// <summary>
        /// 检查数量和序列号数量是否一致
        /// </summary>
        public void CheckQtyMatch(decimal qty, Dictionary<string, decimal> serialNoWithPackQty, string operDesc)
        {
            // Each serial counts by its pack quantity, so {a:2, b:1} gives 3.
            var serialQty = serialNoWithPackQty.Sum(n => n.Value);
            CheckQtyMatch(qty, serialQty, operDesc);
        }

        /// <summary>
        /// 检查数量和序列号数量是否一致
        /// </summary>
        public void CheckQtyMatch(decimal qty, List<string> serialNos, string operDesc, bool isConvertEaQty = false)
        {
            // By default each serial counts as one unit. With conversion on, inventory pack
            // quantities are used, and a result of 0 skips the check altogether.
            var serialQty = (decimal)serialNos.Count;
            if (serialNos.Count > 0 & isConvertEaQty)
            {
                serialQty = ConvertEaQty(serialNos);
                if (serialQty == decimal.Zero)
                {
                    return;
                }
            }
            CheckQtyMatch(qty, serialQty, operDesc);
        }

        /// <summary>
        /// 检查数量和序列号数量是否一致
        /// </summary>
        /// <param name="qty"></param>
        /// <param name="serialQty"></param>
        /// <param name="operDesc"></param>
        public void CheckQtyMatch(decimal qty, decimal serialQty, string operDesc)
        {
            // Exact decimal comparison; a mismatch throws a message showing both quantities and
            // the operation text.
            if (serialQty != qty)
            {
                throw new BusinessException(string.Format(R("{0}数量[{1}]和{2}数量[{3}]不一致"), R("SERIAL_NO"), serialQty, operDesc, qty));
            }
        }

        /// <summary>
        /// 转换为EA数量
        /// </summary>
        public decimal ConvertEaQty(List<string> serialNos, List<inv_serial> invSerials = null)
        {
            // Without a list given, InvSerialService's currently loaded serials are used, so its
            // process data must have been set first.
            if (invSerials == null)
            {
                invSerials = invSerialService.GetInvSerials();

            }

            if (invSerials.Count > 0)
            {
                decimal eaQty = 0;
                var serialNosSet = serialNos.ToHashSet();

                // Returns 0 as soon as a loaded serial is not among serialNos. Requesting [a, b]
                // with a of pack 3 and b with no pack gives 4; an extra loaded c gives 0.
                foreach (var serial in invSerials)
                {
                    if (serialNosSet.Contains(serial.SERIAL_NO))
                    {
                        var packQty = serial.PACK_QTY.GetValueOrDefault();
                        if (packQty <= decimal.Zero)
                        {
                            packQty = decimal.One;
                        }
                        eaQty = eaQty + packQty;
                    }
                    else
                    {
                        return 0;
                    }
                }
                return eaQty;
            }
            else
            {
                // With no inventory serials loaded, each serial number counts as one unit.
                return serialNos.Count;

            }
        }


        public void CheckHasSerialNo(string skuId, List<string> serialNos)
        {
            // Uses the receiving operation text in the exception message.
            CheckHasSerialNo(skuId, serialNos, "收货");
        }


        public void CheckHasSerialNo(string skuId, List<string> serialNos, string operation = "处理")
        {
            // A null or empty list throws a BusinessException that names the SKU and the
            // operation.
            if (serialNos == null || serialNos.Count == 0)
            {
                throw new BusinessException(string.Format(R("{0}[{1}]是序列号货品,必须按序列号{2}"), R("SKU_ID"), skuId, R(operation)));
            }
        }

        public void Reveiw()
        {
            // Review works on serialNos. When outbound details are set, shipping history is
            // written and InvSerialService's already loaded data is reused.
            this.invSerialService.Reveiw(serialNos);

            if (serials2 != null)
            {
                CreateShippingSerialDetailHistory(isSetProcessData: true);
            }
        }

        /// <summary>
        /// 移库
        /// </summary>
        public void Move(List<SerialDetail> serialDetails, InvKey invKey, InvMoveOptions options = null)
        {
            // The inventory move uses the serialNos field, while the move rows come from
            // serialDetails, so both must describe the same serials.
            this.invSerialService.Move(serialNos, invKey, options);

            var results = new List<inv_move_serial_detail>();
            foreach (var detail in serialDetails)
            {
                results.Add(GenerateMoveDetail(detail, invKey));
            }

            // Move rows are inserted and committed together with the queued inventory changes.
            unitofWork.Insert(results);
            unitofWork.Commit();
        }

        /// <summary>
        /// 生成移库序列号明细
        /// </summary>
        /// <param name="serialDetail"></param>
        /// <param name="invKey"></param>
        /// <returns></returns>
        inv_move_serial_detail GenerateMoveDetail(SerialDetail serialDetail, InvKey invKey)
        {
            var baseService = new BaseService();
            // The source side comes from the detail's INV and the target side from invKey;
            // ORDER_ID is stored as MOVE_ID.
            var result = new inv_move_serial_detail
            {
                GUID = CommonMethod.GenerateGUID(),
                LINE_ID = serialDetail.LINE_ID.GetValueOrDefault(),
                CASE_ID = serialDetail.INV.CASE_ID,
                LPN_ID = serialDetail.INV.LPN_ID,
                LOC = serialDetail.INV.LOC,
                SKU_ID = serialDetail.SKU_ID,
                OWNER_ID = serialDetail.OWNER_ID,
                SKU_NAME = serialDetail.SKU_NAME,
                MOVE_ID = serialDetail.ORDER_ID,
                SERIAL_NO = serialDetail.SERIAL_NO,
                TO_LOC = invKey.LOC,
                TO_CASE_ID = invKey.CASE_ID,
                TO_LPN_ID = invKey.LPN_ID,
                LOT = serialDetail.INV.LOT
            };
            baseService.AutoFillModelData(result);
            return result;
        }

        void CheckShippingSerial()
        {
            // Both lists are required, and empty counts as missing.
            if (shippingHistories == null || !shippingHistories.Any() ||
                shippingSerialHistories == null || !shippingSerialHistories.Any())
            {
                throw new BusinessException("发货历史信息和发货序列号历史信息不能为空");
            }
            // For each order line the shipped total must not exceed the pack total of its serial
            // rows. Shipped 4 against packs 2 + 1 throws, while extra serial packs pass.
            foreach (var item in shippingHistories.GroupBy(g => new { g.SHIPPING_ORDER_ID, g.ORDER_LINE_ID }))
            {
                var sum = item.Sum(s => s.SHIPPED_QTY);
                var serialSum = shippingSerialHistories.Where(w => w.SHIPPING_ORDER_ID == item.Key.SHIPPING_ORDER_ID
                   && w.ORDER_LINE_ID == item.Key.ORDER_LINE_ID).Sum(s => s.PACK_QTY);
                if (sum > serialSum)
                {
                    throw new BusinessException(string.Format("订单:{0},行号:{1},发货序列号数量与发货数量不一致", item.Key.SHIPPING_ORDER_ID, item.Key.ORDER_LINE_ID));
                }
            }
        }
        /// <summary>
        /// 新的发货
        /// </summary>
        public void ShippingNew()
        {
            // The line totals and the serial list are checked before anything is changed.
            CheckShippingSerial();
            CheckShippingSerialMatch();
            var serialNos = new List<string>();
            // Inventory serials are loaded once, to find shipping serials that have no inventory
            // record.
            var invSerials = GetInvsSerials(shippingSerialHistories.Select(s => s.SERIAL_NO).ToList());
            foreach (var item in shippingHistories)
            {

                // Rounded up to a whole number, so SHIPPED_QTY 2.5 allows 3.
                int shippedQty = System.Convert.ToInt32(Math.Ceiling(item.SHIPPED_QTY.Value));
                // Take limits the number of serial rows taken, not units; only rows still in New
                // status of this order line are picked.
                var serials = shippingSerialHistories.Where(w => w.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID
                   && w.ORDER_LINE_ID == item.ORDER_LINE_ID
                   && w.SHIPPING_SERIAL_STATUS == ShippingOrderSerialStatus.New)
                    .Take(shippedQty).ToList();
                foreach (var serial in serials)
                {
                    // A serial whose pack exceeds the remaining quantity is left unchanged.
                    if (!(shippedQty < serial.PACK_QTY))
                    {
                        CheckShippingSerialCanShipping(serial);

                        //  出库的序列号如果没有则增加,但出库的时候没有数据走入代码错误逻辑
                        if (!invSerials.Any(a => a.SERIAL_NO == serial.SERIAL_NO))
                        {
                            // A serial without an inventory record takes its fields from the
                            // shipping row through NonMap.
                            serial.NonMap(item, jsonIgnore: false, esepcialProps: false);
                        }

                        serial.SDH_GUID = item.SHIPPING_HISTORY_ID;
                        serial.SHIPPING_SERIAL_STATUS = SCM.WMS7.DTO.Enum.ShippingOrderSerialStatus.Shipped;
                        serial.AutoFillModelData(unity, true);
                        // The decrement uses the shipping row's PACK_QTY, with null or 0 counting
                        // as 1.
                        shippedQty -= System.Convert.ToInt32(Math.Ceiling(item.PACK_QTY > 0 ? item.PACK_QTY.Value : 1));
                        if (shippedQty == 0) break;
                    }

                }
                if (!serials.IsNullOrEmpty())
                {

                    // Every serial taken for the row is passed to inventory shipping, including
                    // any skipped by the pack check.
                    serialNos.AddRange(serials.Select(s => s.SERIAL_NO));
                }

            }
            // Inventory serials are updated once, after all shipping rows are processed.
            invSerialService.Shipping(serialNos);


        }
        public void Shipping()
        {
            // serialNos must be non-empty. Both kinds of shipping rows are optional, but each
            // supplied list must match serialNos and contain nothing already shipped.
            CheckHasSerialNo(skuId, serialNos);

            //  校验，更新发货序列号历史
            if (shippingSerialHistories != null)
            {
                CheckShippingSerialMatch();
                var bs = new BaseService();
                foreach (var serial in shippingSerialHistories)
                {
                    CheckShippingSerialCanShipping(serial);
                    serial.SHIPPING_SERIAL_STATUS = ShippingOrderSerialStatus.Shipped;
                    bs.AutoFillModelData(serial);
                }
            }

            //  校验，更新发货序列号明细
            if (shippingSerialDetails != null)
            {
                CheckShippingSerialMatch2();
                var bs = new BaseService();
                foreach (var serial in shippingSerialDetails)
                {
                    CheckShippingSerialCanShipping(serial);
                    serial.SetStatus(ShippingOrderSerialStatus.Shipped);
                    bs.AutoFillModelData(serial);
                }
            }

            // The status-check flag is forwarded right before the inventory update, so it applies
            // to this call.
            this.invSerialService.SetIsNotCheckInvSerialStatus(this.isNotCheckInvSerialStatus);
            this.invSerialService.Shipping(serialNos);

        }




        /// <summary>
        /// 检查序列号和发货序列号
        /// </summary>
        void CheckShippingSerialMatch()
        {
            //  本次序列号和发货序列号数量不匹配
            if (shippingSerialHistories.Count != serialNos.Count)
            {
                throw new BusinessException(string.Format(R("{0}[{1}]序列号[{2}]和发货序列号不匹配[{3}]"),
                    R("SKU_ID"), skuId, serialNos.Plain(), shippingSerialHistories.Select(n => n.SERIAL_NO).Plain()));
            }

            //  本次序列号是否都在发货序列号中
            {
                // Except is a set difference. With equal counts and serialNos free of duplicates,
                // an empty result means both lists hold the same serials.
                var noMatchs = serialNos.Except(shippingSerialHistories.Select(n => n.SERIAL_NO)).ToArray();
                if (noMatchs.Length != 0)
                {
                    throw new BusinessException(string.Format(R("{0}[{1}]发货序列号中不存在序列号[{2}]"),
                        R("SKU_ID"), skuId, noMatchs.Plain()));
                }
            }
        }

        /// <summary>
        /// 检查序列号和发货明细
        /// </summary>
        void CheckShippingSerialMatch2()
        {
            //  本次序列号和发货序列号数量不匹配
            if (shippingSerialDetails.Count != serialNos.Count)
            {
                throw new BusinessException(string.Format(R("{0}[{1}]序列号[{2}]和发货序列号不匹配[{3}]"),
                    R("SKU_ID"), skuId, serialNos.Plain(), shippingSerialDetails.Select(n => n.GetSerialNo()).Plain()));
            }

            //  本次序列号是否都在发货序列号中
            {
                // Same rule as CheckShippingSerialMatch, applied through GetSerialNo on the
                // interface.
                var noMatchs = serialNos.Except(shippingSerialDetails.Select(n => n.GetSerialNo())).ToArray();
                if (noMatchs.Length != 0)
                {
                    throw new BusinessException(string.Format(R("{0}[{1}]发货序列号中不存在序列号[{2}]"),
                        R("SKU_ID"), skuId, noMatchs.Plain()));
                }
            }
        }

        void CheckShippingSerialCanShipping(shipping_serial_detail_history serial)
        {
            // Throws a BusinessException that names the order and the serial already shipped.
            if (serial.SHIPPING_SERIAL_STATUS == ShippingOrderSerialStatus.Shipped)
            {
                throw new BusinessException(string.Format(R("{0}[{1}]发货序列号[{2}]已发货"),
                    R("SHIPPING_ORDER_ID"), serial.SHIPPING_ORDER_ID, serial.SERIAL_NO));
            }
        }

        void CheckShippingSerialCanShipping(Model.ShippingSerialDetail.IShippingSerialDetail serial)
        {
            if (serial.GetStatus() == ShippingOrderSerialStatus.Shipped)
            {
                throw new BusinessException(string.Format(R("{0}[{1}]发货序列号[{2}]已发货"),
                    R("SHIPPING_ORDER_ID"), serial.GetOrderId(), serial.GetSerialNo()));
            }
        }

        #region 复核业务

        public void CancelReveiw(string orderId, List<string> cartonNos)
        {
            // Finds the outbound serials of the given cartons; a null result cancels nothing.
            var serials = this.invSerialService.GetOutSerialNoByCartonNos(orderId, cartonNos);
            if (serials != null)
            {
                // Inventory review is cancelled before the histories are deleted, so a shipped
                // history throws only after this call has run.
                this.invSerialService.CancelReveiw(serials.Select(s => s.SERIAL_NO).ToList());
                CancelShippingSerialDetailHistory(serials);
            }
        }

        #endregion

        #region 取消拣货

        public void CancelPick(string orderId, List<string> serialNos)
        {
            // Only histories of this order whose serial is in the list are selected.
            var shippingSerials = GetShippingSerialDetailHistory(orderId, a => serialNos.Contains(a.SERIAL_NO));
            if (shippingSerials != null)
            {
                // Inventory pick is cancelled first, then the matching histories are deleted.
                this.invSerialService.CancelPick(serialNos);
                CancelShippingSerialDetailHistory(shippingSerials);
            }
        }

        #endregion

        #region 发货序列号历史

        public List<shipping_serial_detail_history> GetShippingSerialDetailHistory(string orderId, System.Linq.Expressions.Expression<Func<shipping_serial_detail_history, bool>> filter = null)
        {
            var query = repo.GetQueryableByQuery<shipping_serial_detail_history>(a => a.SHIPPING_ORDER_ID == orderId, false);
            if (filter != null)
            {
                // The filter is added to the query as an expression before ToList runs it.
                query = query.Where(filter);
            }
            return query.ToList();
        }

        /// <summary>
        /// 取消发货序列号历史
        /// </summary>
        /// <param name="serials"></param>
        public void CancelShippingSerialDetailHistory(List<shipping_serial_detail_history> serials)
        {
            foreach (var serial in serials)
            {
                // Throws on the first shipped serial; earlier rows have already been passed to
                // Delete.
                CheckOutSerialIsShipped(serial.SHIPPING_SERIAL_STATUS);
                repo.Delete(serial);
            }
        }

        #endregion

        public void SetIsNotFilterSerialFrom(bool isFilterSerialFrom)
        {
            // The value is passed straight through to IsNotFilterSerialFrom.
            this.invSerialService.IsNotFilterSerialFrom = isFilterSerialFrom;
        }

        #region 拣货


        /// <summary>
        /// 拣货
        /// </summary>
        public void Pick()
        {
            // The flag is forwarded before Pick so it applies to this pick. When outbound details
            // are set, history is then written using the data already loaded.
            this.invSerialService.SetIsNotCheckInvSerialStatus(isNotCheckInvSerialStatus);

            this.invSerialService.Pick(serialNos);
            if (serials2 != null)
            {
                CreateShippingSerialDetailHistory(isSetProcessData: true);
            }
        }
        #endregion


        /// <summary>
        /// 创建发货序列号历史
        /// </summary>
        public void CreateShippingSerialDetailHistory()
        {
            // Called from outside, it reloads InvSerialService's process data for the current
            // owner and SKU before checking.
            CreateShippingSerialDetailHistory(false);
        }

        private void CreateShippingSerialDetailHistory(bool isSetProcessData)
        {
            // Throws when no outbound details were set.
            CheckHasSerial(serials2);

            // Keyed by serial number for the lookups below; duplicate serial numbers make
            // ToDictionary throw.
            var outboundSerialDetailDic = serials2.ToDictionary(n => n.SERIAL_NO, n => n);

            if (!isSetProcessData)
            {
                invSerialService.SetSerialsProcessData(serialNos, ownerId: ownerId, skuId: skuId);
            }
            // Every serial must exist and be picked in InvSerialService, and then the optional
            // validation runs.
            invSerialService.CheckInvSerialExists(serialNos);
            invSerialService.CheckPicked();

            validation?.Valid(invSerialService);
            List<shipping_serial_detail_history> historys = new List<shipping_serial_detail_history>();

            // With status checks off, history is mapped from each detail's pick row, which must be
            // set; otherwise it is mapped from the matched inventory serials.
            if (isNotCheckInvSerialStatus)
            {
                foreach (var item in serials2)
                {
                    var history = WmsAutoMapper.Mapper.Map<shipping_pick_detail, shipping_serial_detail_history>(item.PickInfo);
                    history.SERIAL_NO = item.SERIAL_NO;
                    historys.Add(history);
                }
            }
            else
            {
                historys = WmsAutoMapper.Mapper.Map<List<inv_serial>, List<shipping_serial_detail_history>>(
                    outboundSerialDetailDic.Select(n => n.Value.INV).ToList());
            }

            var baseService = new BaseService();
            foreach (var history in historys)
            {
                // Order fields come from the outbound detail with the same serial number,
                // whichever way the history was mapped.
                var detail = outboundSerialDetailDic[history.SERIAL_NO];
                history.SERIAL_GUID = GenrateId();
                history.SHIPPING_SERIAL_STATUS = (int)ShippingOrderSerialStatus.New;
                history.SHIPPING_ORDER_ID = detail.SHIPPING_ORDER_ID;
                history.ORDER_LINE_ID = detail.ORDER_LINE_ID;
                // SERIAL_FROM holds the detail's REFERENCE_GUID, which the generators fill with
                // the pick id.
                history.SERIAL_FROM = detail.REFERENCE_GUID;
                history.CARTON_NO = detail.CARTON_NO;
                history.PACK_QTY = detail.PACK_QTY;
                if (detail.UDF != null)
                {
                    // UDF values are copied with the "SSHD_" prefix.
                    history.Extend(detail.UDF, "SSHD_");
                }
                history.ResetRecordInfo();
                baseService.AutoFillModelData(history);
            }
            // Events are saved before the histories are queued for insert.
            SaveMessage(historys);

            unitofWork.Insert(historys);
        }

        /// <summary>
        /// 出库单序列号采集事件：每个序列号一条
        /// </summary>
        private void SaveMessage(List<shipping_serial_detail_history> historys)
        {
            var messageTool = unity.Resolve<SCM.WMS7.Service.Tools.MessageTool>();
            foreach (var history in historys)
            {
                // One event per history, keyed by its serial number, with the history mapped to
                // its edit DTO.
                messageTool.SaveUdfPostEventLog("出库单序列号采集", WmsAutoMapper.Mapper.Map<shipping_serial_detail_history, SCM.WMS7.DTO.Edit.ShippingSerialDetailHistoryEditDTO>(history), history.SERIAL_NO);
            }
        }

        /// <summary>
        /// 检查序列号是否为空
        /// </summary>
        /// <param name="serials2"></param>
        void CheckHasSerial(List<OutboundSerialDetail> serials2)
        {
            // Null and empty lists are both rejected.
            if (serials2 == null || serials2.Count == 0)
            {
                throw new BusinessException(R("序列号为空"));
            }
        }

        public void UpdateInvSerialUdf(UDFSettingDTO udf)
        {
            this.invSerialService.UpdateUdf(udf);
        }

        /// <summary>
        /// 获取序列号状态必须是新建
        /// </summary>
        /// <param name="serialNo"></param>
        /// <returns></returns>
        public inv_serial GetSerialNo(string serialNo, string ownerId)
        {
            // The filter is set on InvSerialService before Get: same owner and New status.
            invSerialService.SetFilter(w => w.OWNER_ID == ownerId && w.SERIAL_STATUS == InvSerialStatus.New);
            return invSerialService.Get(serialNo);
        }

        /// <summary>
        /// 检查序列号是否发货
        /// </summary>
        /// <param name="status"></param>
        void CheckOutSerialIsShipped(int status)
        {
            // Throws a BusinessException for a Shipped status; every other status passes.
            if ((int)ShippingOrderSerialStatus.Shipped == status)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(R("序列号已发货不允许取消") ?? "");
            }
        }

        /// <summary>
        /// 使用库存序列号信息生成序列号历史明细
        /// </summary>
        public List<SerialDetail> GenerateDetails(List<string> serialNos, UDFSettingDTO udf = null)
        {
            // Duplicates are rejected first, then inventory serials are loaded by number across
            // owners. Each must exist, and all must belong to one owner.
            CheckDuplicate(serialNos);
            SetSerialsProcessData(serialNos);
            CheckInvSerialExists(serialNos);
            CheckOwnerIsUnique();

            var details = new List<SerialDetail>();

            var serialNoIndex = 0;
            // SERIAL_NO is taken by position from serialNos, while every other field comes from
            // the inventory serial at the same position.
            foreach (var invSerial in invSerialService.GetInvSerials())
            {
                var serialDetail = new SerialDetail();
                serialDetail.SERIAL_NO = serialNos[serialNoIndex++];

                var sku = ownerInfo.GetSku(invSerial.OWNER_ID, invSerial.SKU_ID);
                serialDetail.OWNER_ID = invSerial.OWNER_ID;
                serialDetail.SKU_ID = invSerial.SKU_ID;
                serialDetail.SKU_NAME = sku?.SKU_NAME;

                serialDetail.LOT = new LotAttributeDTO();
                // Lot attributes are copied from the inventory serial into a new DTO.
                serialDetail.LOT.Extend(invSerial);

                serialDetail.INV = new InvKeyDTO(invSerial.LOT, invSerial.LOC, invSerial.LPN_ID, invSerial.CASE_ID);
                serialDetail.INV.KEY_LOT = invSerial.KEY_LOT;

                serialDetail.UDF = udf;
                details.Add(serialDetail);
            }
            return details;
        }


        /// <summary>
        /// 查找库存
        /// </summary>
        public List<vinventory> SearchInvs(List<string> serialNos, InvMoveOptions options = null)
        {
            List<vinventory> allInvs = new List<vinventory>();

            if (options == null)
            {
                // Without options, defaults are used, which decide below whether cases are
                // filtered.
                options = new InvMoveOptions();

            }

            var serials = this.invSerialService.GetInvSerials(serialNos);

            // The owner is taken from the first serial, so the list must not be empty.
            var ownerId = serials.FirstOrDefault().OWNER_ID;
            var skuIds = serials.Select(s => s.SKU_ID).Distinct().ToList();
            // Only serials with a real LPN value add to the pallet filter.
            var lpns = serials.Where(n => !string.IsNullOrEmpty(n.LPN_ID.GetRealString())).Select(s => s.LPN_ID).Distinct().ToList();
            var locs = serials.Select(s => s.LOC).Distinct().ToList();
            var lots = serials.Where(n => !string.IsNullOrEmpty(n.LOT)).Select(s => s.LOT).Distinct().ToList();

            List<string> caseIds = null;

            if (!options.IsIgnoreCase)
            {
                // Case ids are collected only from serials that have an LPN.
                caseIds = serials.Where(n => !string.IsNullOrEmpty(n.LPN_ID.GetRealString())).Select(s => s.CASE_ID).Distinct().ToList();
            }
            else
            {
                caseIds = new List<string>();
            }
            //  可用量必须大于0
            allInvs = repo.GetQueryableByQuery<vinventory>(w => w.OWNER_ID == ownerId && skuIds.Contains(w.SKU_ID) && w.AVAILABLE_QTY > (int?)0, true).ToList();
            // The lot, location, pallet and case filters narrow available inventory in turn. Each
            // is applied only when its list is non-empty, so an empty list means no restriction
            // rather than no match.
            if (!lots.IsEmpty())
            {
                allInvs = allInvs.Where(w => lots.Contains(w.LOT)).ToList();
            }

            //  1. 按库位过滤
            if (!locs.IsEmpty())
            {
                allInvs = allInvs.Where(w => locs.Contains(w.LOC)).ToList();
            }

            //  2. 按托盘过滤
            if (!lpns.IsEmpty())
            {
                allInvs = allInvs.Where(w => lpns.Contains(w.LPN_ID)).ToList();
            }

            //  3. 按整箱过滤
            if (!caseIds.IsEmpty())
            {
                allInvs = allInvs.Where(w => caseIds.Contains(w.CASE_ID)).ToList();
            }

            return allInvs;
        }


        /// <summary>
        /// 从组合的库存中移库序列号
        /// </summary>
        public List<vinventory> MatchInvs(string serialNo, List<vinventory> allInvs, InvMoveOptions options = null)
        {
            if (options == null)
            {
                options = new InvMoveOptions();
            }
            var serial = this.invSerialService.GetInvSerial(serialNo);

            // IsIgnoreCase adds CASE_ID to the caller's own options list, so repeated calls add it
            // again.
            if (options.IsIgnoreCase)
            {
                options.IgnoreMatchInvLotFields ??= new List<string>();
                options.IgnoreMatchInvLotFields.Add(nameof(inv_serial.CASE_ID));
            }
            //  按批次属性匹配符合匹配序列号
            //  序列号将有限移动到同样规格的库存上
            //  根据序列号信息创建移库条件
            var queryModel = CommonMethod.BuildConditionItems(serial, options.IgnoreMatchInvLotFields, false,
                typeof(vinventory).GetProperties().Select(n => n.Name).ToArray());

            // The dynamic conditions are applied to the in-memory list.
            return allInvs.AsQueryable().Where(queryModel).ToList();
        }

        void CheckOwnerIsUnique()
        {
            // Uses the serials currently loaded in InvSerialService; more than one owner throws
            // and lists up to 100 owners.
            var uniques = this.invSerialService.GetInvSerials().Select(s => s.OWNER_ID).Distinct().ToList();
            if (uniques.Count > 1)
            {
                throw new BusinessException(R("转移存在多个货主[" + uniques.Plain(100) + "]不能移动"));
            }
        }

        /// <summary>
        /// 获取数量
        /// </summary>
        /// <param name="serialNo"></param>
        /// <returns></returns>
        public decimal GetSerialNoQty(string serialNo)
        {
            // Pack quantity of the inventory serial, with null, 0 or negative counting as 1; an
            // unknown serial also counts as 1.
            var serial = invSerialService.GetInvSerial(serialNo);
            if (serial != null)
            {
                var packQty = serial.PACK_QTY.GetValueOrDefault();
                if (packQty <= 0)
                {
                    packQty = 1;
                }

                return packQty;
            }

            return 1;
        }
    }
}
