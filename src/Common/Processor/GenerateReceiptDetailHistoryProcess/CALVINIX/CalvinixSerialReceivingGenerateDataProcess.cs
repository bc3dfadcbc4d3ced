/*
 * Builds receipt detail history rows for a serial-controlled receipt by spreading serial numbers
 * across the receipt lines that still have open quantity. Callers supply the serial source through
 * the Init methods before calling GetProcessData. A non-empty serial middle list wins, then
 * shipping serial history, and otherwise the receipt serial details from aitu filtered by the
 * serial numbers. Serials are grouped by the owner/SKU lot template fields plus CASE_ID. Each
 * group is then allocated greedily over the lines in order, which raises each line's received
 * quantity and lowers aitv until one or the other runs out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AutoMapper;
using SCM.Configration.DTO.Query;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.GenerateReceiptDetailHistoryProcess.CALVINIX
{
    using ReceivingProcessor = SCM.WMS7.Service.Common.Processor.DetailProcessor.ReceivingProcessor;

    public class CalvinixSerialReceivingGenerateDataProcess : DefaultReceivingGenerateDataProcess
    {
        /// <summary>
        /// Resolves CacheOwnerInfo from the work context; InitLotTemplateFields depends on it for
        /// owner, SKU and lot template lookups.
        /// </summary>
        public CalvinixSerialReceivingGenerateDataProcess(IWmsWorkContext unity, ReceivingProcessor processor, SCM.WMS7.Service.Common.Cache.CacheReceiptRelatedData relatedData) : base(unity, processor, relatedData)
        {
            this.cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
        }

        /// <summary>
        /// When non-empty, this is the first-choice serial source, and it also switches on the
        /// FACTORY_CODE lookup from the detail lots during allocation.
        /// </summary>
        private List<TTCalvinixSerialMiddleQueryDTO> serialMiddles;
        private List<ShippingSerialDetailHistoryQueryDTO> shippingSerialHistory;
        /// <summary>
        /// Rebuilt by InitLotTemplateFields on every GetProcessData call and then extended with
        /// CASE_ID, so the CASE_ID added below is never duplicated across calls.
        /// </summary>
        private List<string> lotTemplateFields;
        /// <summary>
        /// Read only in the fallback branch that filters the receipt serial details from aitu.
        /// </summary>
        private List<string> serialNos;
        private CacheOwnerInfo cacheOwnerInfo;

        public void InitSerialNos(List<string> serialNos)
        {
            this.serialNos = serialNos;
        }

        public void InitSerialMiddle(List<TTCalvinixSerialMiddleQueryDTO> serialMiddles)
        {
            this.serialMiddles = serialMiddles;
        }

        public void InitShippingSerialDetails(List<ShippingSerialDetailHistoryQueryDTO> shippingSerialHistory)
        {
            this.shippingSerialHistory = shippingSerialHistory;
        }

        public override List<ReceiptDetailHistoryEditDTO> GetProcessData()
        {
            CheckHasReceivingDetails();
            // Keeps only lines that are still open. For example, expected 10, received 6 and
            // rejected 2 with the rejected flag on gives 10 > 8, so the line stays with 2 units
            // needed.
            var receivingDetails = GetDetails().Where(n =>
                n.EXPECTED_QTY > n.RECEIVED_QTY + (isIncludeRejectedQty ? n.REJECTED_QTY : 0)).ToList();
            // A null or empty lineIds means all open lines are used; otherwise only the listed
            // lines are kept.
            if (lineIds != null && lineIds.Any())
            {
                receivingDetails = receivingDetails.Where(w => lineIds.Contains(w.LINE_ID)).ToList();
            }

            // Throws when no open line remains after both filters.
            receivingDetails.CheckListExists(Tips.ERROR_18, "");
            var receiptDetailLots = aitu.GetDetailLots();
            // Only the first remaining line's owner and SKU choose the template fields, and they
            // are also stamped on every serial built from the middle table.
            InitLotTemplateFields(receivingDetails.First().OWNER_ID, receivingDetails.First().SKU_ID);

            var receiptSerialDetails = new List<ReceiptSerialDetailEditDTO>();

            if (serialMiddles != null && serialMiddles.Any())
            {
                receiptSerialDetails =
                    GenerateSerialDetailsBySerialMiddles(serialMiddles, receivingDetails.First().OWNER_ID,
                        receivingDetails.First().SKU_ID);
            }
            else if (shippingSerialHistory != null && shippingSerialHistory.Any())
            {
                receiptSerialDetails = GenerateSerialDetailsByShippingSerialDetailHistory(shippingSerialHistory);
            }
            else
            {
                var rsds = aitu.GetRSDs();
                // Keeps only the receipt serial detail rows whose SERIAL_NO appears in the list
                // given to InitSerialNos; an empty result throws on the next line.
                var serialNoRsds = rsds?.Where(p => serialNos.Contains(p.SERIAL_NO)).ToList();
                serialNoRsds.CheckListExists(Tips.ERROR_0, "序列号明细不存在，请检查!");
                receiptSerialDetails = GenerateSerialDetailsByReceiptSerialDetails(serialNoRsds);
            }

            receiptSerialDetails.CheckListExists(Tips.ERROR_0, "序列号信息不存在，请检查!");

            // aitv must equal the number of serials before allocation starts, otherwise the check
            // raises the mismatch message with both numbers.
            CommonMethod.CheckMsg(aitv != receiptSerialDetails.Count,
                string.Format("收货数量{0}和序列号数量{1}不一致,请检查!", aitv, receiptSerialDetails.Count));
            // Adding CASE_ID keeps serials from different cases in separate groups even when the
            // lot template does not list it.
            lotTemplateFields.Add("CASE_ID");
            // Serials whose values match on every key field share one group, and each group turns
            // into one or more history rows.
            var serialGroups = receiptSerialDetails.GroupBy(g =>
                    CommonMethod.GenerateUniqueKey<ReceiptSerialDetailEditDTO>(g, lotTemplateFields.ToArray()))
                .ToDictionary(k => k.Key, v => v.ToList());

            // The mapped copies have RECEIVED_QTY raised during allocation, so a later group sees
            // a line's need already reduced by earlier groups.
            var receiptDetails = WmsAutoMapper.Mapper.Map<List<receipt_detail>, List<ReceiptDetailEditDTO>>(receivingDetails);
            var receiptDetailHistories = new List<ReceiptDetailHistoryEditDTO>();
            foreach (var serial in serialGroups)
            {
                // Each serial counts as one unit, so a group's quantity is simply its serial
                // count.
                decimal serialTotalQty = ((decimal)serial.Value.Count) * 1;
                var baseSerialDto = serial.Value.First();
                foreach (var item in receiptDetails)
                {
                    // Need is recomputed from the running RECEIVED_QTY for every group, and lines
                    // that are already full are skipped.
                    var needQty = CommonMethod.GetDecReduce(item.EXPECTED_QTY, item.RECEIVED_QTY);
                    if (isIncludeRejectedQty)
                    {
                        needQty = CommonMethod.GetDecReduce(needQty, item.REJECTED_QTY);
                    }
                    if (needQty <= 0)
                    {
                        continue;
                    }

                    // Worked example: a group of 5 serials facing two lines that need 3 and 4
                    // gives 3 to the first line, leaving 2, then 2 to the second, leaving 0, and
                    // the loop breaks.
                    var operQty = Math.Min(serialTotalQty, needQty);

                    var detailDto = new ReceiptDetailHistoryEditDTO();
                    // Starts the row from the group's first serial; the line-level assignments
                    // below overwrite owner, SKU, packing and measures.
                    detailDto.Extend(baseSerialDto);
                    detailDto.RECEIPT_ID = item.RECEIPT_ID;
                    detailDto.RECEIPT_LINE_ID = item.LINE_ID;
                    if (serialMiddles != null && serialMiddles.Any())
                    {
                        // Only for the serial middle source: takes FACTORY_CODE from the detail
                        // lot matching this receipt and line, or null when none matches.
                        detailDto.FACTORY_CODE = receiptDetailLots
                            .FirstOrDefault(p => p.RECEIPT_ID == detailDto.RECEIPT_ID && p.LINE_ID == item.LINE_ID)
                            ?.FACTORY_CODE;
                    }

                    detailDto.OWNER_ID = item.OWNER_ID;
                    detailDto.SKU_OWNER_ID = item.SKU_OWNER_ID;
                    detailDto.SKU_ID = item.SKU_ID;
                    detailDto.SKU_NAME = item.SKU_NAME;
                    detailDto.LOT = "";
                    detailDto.KEY_LOT = "";

                    detailDto.RECEIVED_QTY = operQty;
                    detailDto.SKU_PROPERTY = "daijian";

                    // The receiving inventory values override the serial's LPN, case and location
                    // only when they are non-empty.
                    if (!string.IsNullOrEmpty(receivingInvInfo.LPN_ID))
                    {
                        detailDto.LPN_ID = receivingInvInfo.LPN_ID;
                    }

                    if (!string.IsNullOrEmpty(receivingInvInfo.CASE_ID))
                    {
                        detailDto.CASE_ID = receivingInvInfo.CASE_ID;
                    }

                    if (!string.IsNullOrEmpty(receivingInvInfo.LOC))
                    {
                        detailDto.LOC = receivingInvInfo.LOC;
                    }

                    detailDto.PACK_ID = item.PACK_ID;
                    detailDto.UOM_ID = item.UOM_ID;
                    detailDto.EA_UOM_ID = item.EA_UOM_ID;
                    detailDto.PACK_QTY = item.PACK_QTY;
                    detailDto.LENGTH = item.LENGTH.GetValueOrDefault();
                    detailDto.WIDTH = item.WIDTH.GetValueOrDefault();
                    detailDto.HEIGHT = item.HEIGHT.GetValueOrDefault();
                    detailDto.VOLUME = item.VOLUME;
                    detailDto.GROSS_WGT = item.GROSS_WGT;
                    detailDto.NET_WGT = item.NET_WGT;
                    // Totals are the allocated quantity times the line's per-unit values, so 3
                    // units at volume 0.5 give a total volume of 1.5.
                    detailDto.TOTAL_VOLUME = detailDto.RECEIVED_QTY * item.VOLUME;
                    detailDto.TOTAL_GROSS_WGT = detailDto.RECEIVED_QTY * item.GROSS_WGT;
                    detailDto.TOTAL_NET_WGT = detailDto.RECEIVED_QTY * item.NET_WGT;
                    detailDto.UNIT_PRICE = item.UNIT_PRICE;
                    detailDto.IS_EDI_SYNC_FLG = "N";
                    receiptDetailHistories.Add(detailDto);

                    // Three counters move together: the group's remaining serials, the line's
                    // received quantity and aitv.
                    serialTotalQty = CommonMethod.GetDecReduce(serialTotalQty, operQty);
                    item.RECEIVED_QTY = CommonMethod.GetDecPlus(item.RECEIVED_QTY, operQty);
                    aitv = CommonMethod.GetDecReduce(aitv, operQty);
                    // Once the group is used up, the loop moves on to the next group; otherwise
                    // the remainder spills into the next open line.
                    if (serialTotalQty <= 0)
                    {
                        break;
                    }
                }

                // Stops processing further groups once aitv is exhausted.
                if (aitv <= 0)
                {
                    break;
                }
            }

            // Any aitv left means there were more serials than open quantity. For example, 12
            // serials against 10 open units leave aitv at 2, and this check throws.
            CommonMethod.CheckMsg(aitv > 0, "不允许超收,请检查!");
            return receiptDetailHistories;
        }

        /// <summary>
        /// 初始化收货批次模版字段
        /// </summary>
        private void InitLotTemplateFields(string ownerId, string skuId)
        {
            // The owner must exist in the cache, otherwise this throws before any SKU lookup.
            var owner = cacheOwnerInfo.GetOwner(ownerId);
            if (owner == null)
            {
                throw new Exception("货主:" + ownerId + "不存在,请检查!");
            }

            // The SKU is looked up under the owner's SKU_OWNER_ID when that is set, else under
            // OWNER_ID, and later error messages show this resolved id.
            ownerId = string.IsNullOrWhiteSpace(owner?.SKU_OWNER_ID) ? owner?.OWNER_ID : owner?.SKU_OWNER_ID;
            var sku = cacheOwnerInfo.GetSku(ownerId, skuId);
            if (sku == null)
            {
                throw new Exception("货主:" + ownerId + "货品:" + skuId + "不存在,请检查!");
            }

            // 获取收货批次模版ID，如货品没维护收货批次模版默认取货主维护的收货批次模版
            string lotTemplateId = sku?.LOT_TEMPLATE_ID;
            if (string.IsNullOrEmpty(lotTemplateId))
            {
                lotTemplateId = owner?.LOT_TEMPLATE_ID;
            }

            // Throws when neither the SKU nor the owner supplies a template id.
            if (string.IsNullOrEmpty(lotTemplateId))
            {
                throw new Exception("货主:" + ownerId + "货品:" + skuId + "批次模版未维护,请检查!");
            }

            // These fields are dropped from the grouping key, and only web-visible template fields
            // with distinct names are kept.
            var exceptFields = new List<string>()
                {"SKU_PROPERTY", "RECEIPT_ID", "RECEIPT_LINE_ID", "SKU_PACK"};

            var lotTemplateDetails = cacheOwnerInfo.GetLotTemplateDetails(lotTemplateId);
            lotTemplateDetails = lotTemplateDetails.Where(p =>
                !exceptFields.Contains(p.LOT_ATTR_FIELD) && p.LOT_ATTR_WEB_VISIBLE == "Y").ToList();
            lotTemplateFields = lotTemplateDetails.Select(p => p.LOT_ATTR_FIELD).Distinct().ToList();
        }

        /// <summary>
        /// 根据序列号中间表生成收货序列号信息
        /// </summary>
        private List<ReceiptSerialDetailEditDTO> GenerateSerialDetailsBySerialMiddles(
            List<TTCalvinixSerialMiddleQueryDTO> serialMiddles, string ownerId, string skuId)
        {
            var receiptSerialDetails = new List<ReceiptSerialDetailEditDTO>();
            foreach (var serial in serialMiddles)
            {
                var receiptSerialDetailDto = new ReceiptSerialDetailEditDTO();
                // Owner and SKU come from the caller's first receiving line, not from the middle
                // rows; PALLET, CARTON, BAGCODE, LOT and ORG map to LPN, case, serial number,
                // LOT_ATTR01 and factory code.
                receiptSerialDetailDto.OWNER_ID = ownerId;
                receiptSerialDetailDto.SKU_ID = skuId;
                receiptSerialDetailDto.LPN_ID = serial.PALLET;
                receiptSerialDetailDto.CASE_ID = serial.CARTON;
                receiptSerialDetailDto.SERIAL_NO = serial.BAGCODE;
                receiptSerialDetailDto.LOT_ATTR01 = serial.LOT;
                receiptSerialDetailDto.PRODUCE_DATE = serial.PRODUCE_DATE;
                receiptSerialDetailDto.FACTORY_CODE = serial.ORG;
                receiptSerialDetails.Add(receiptSerialDetailDto);
            }

            return receiptSerialDetails;
        }

        /// <summary>
        /// 根据配送出库序列号台账生成收货序列号信息
        /// </summary>
        private List<ReceiptSerialDetailEditDTO> GenerateSerialDetailsByShippingSerialDetailHistory(
            List<ShippingSerialDetailHistoryQueryDTO> shippingSerialDetails)
        {
            var receiptSerialDetails = new List<ReceiptSerialDetailEditDTO>();
            foreach (var serial in shippingSerialDetails)
            {
                // Copies each shipping history row field for field, including all fifteen lot
                // attributes, so grouping can use any template field.
                var receiptSerialDetailDto = new ReceiptSerialDetailEditDTO();
                receiptSerialDetailDto.OWNER_ID = serial.OWNER_ID;
                receiptSerialDetailDto.SKU_ID = serial.SKU_ID;
                receiptSerialDetailDto.LPN_ID = serial.LPN_ID;
                receiptSerialDetailDto.CASE_ID = serial.CASE_ID;
                receiptSerialDetailDto.SERIAL_NO = serial.SERIAL_NO;
                receiptSerialDetailDto.SKU_NAME = serial.SKU_NAME;
                receiptSerialDetailDto.LOC = serial.LOC;
                receiptSerialDetailDto.SKU_PROPERTY = serial.SKU_PROPERTY;
                receiptSerialDetailDto.EXTERNAL_LOT = serial.EXTERNAL_LOT;
                receiptSerialDetailDto.VENDOR_ID = serial.VENDOR_ID;
                receiptSerialDetailDto.PRODUCE_DATE = serial.PRODUCE_DATE;
                receiptSerialDetailDto.EXPIRE_DATE = serial.EXPIRE_DATE;
                receiptSerialDetailDto.LOT_ATTR01 = serial.LOT_ATTR01;
                receiptSerialDetailDto.LOT_ATTR02 = serial.LOT_ATTR02;
                receiptSerialDetailDto.LOT_ATTR03 = serial.LOT_ATTR03;
                receiptSerialDetailDto.LOT_ATTR04 = serial.LOT_ATTR04;
                receiptSerialDetailDto.LOT_ATTR05 = serial.LOT_ATTR05;
                receiptSerialDetailDto.LOT_ATTR06 = serial.LOT_ATTR06;
                receiptSerialDetailDto.LOT_ATTR07 = serial.LOT_ATTR07;
                receiptSerialDetailDto.LOT_ATTR08 = serial.LOT_ATTR08;
                receiptSerialDetailDto.LOT_ATTR09 = serial.LOT_ATTR09;
                receiptSerialDetailDto.LOT_ATTR10 = serial.LOT_ATTR10;
                receiptSerialDetailDto.LOT_ATTR11 = serial.LOT_ATTR11;
                receiptSerialDetailDto.LOT_ATTR12 = serial.LOT_ATTR12;
                receiptSerialDetailDto.LOT_ATTR13 = serial.LOT_ATTR13;
                receiptSerialDetailDto.LOT_ATTR14 = serial.LOT_ATTR14;
                receiptSerialDetailDto.LOT_ATTR15 = serial.LOT_ATTR15;
                receiptSerialDetailDto.FACTORY_CODE = serial.FACTORY_CODE;
                receiptSerialDetailDto.STORAGE_LOCATION = serial.STORAGE_LOCATION;
                receiptSerialDetails.Add(receiptSerialDetailDto);
            }

            return receiptSerialDetails;
        }


        /// <summary>
        /// 根据收货序列号明细生成收货序列号信息
        /// </summary>
        private List<ReceiptSerialDetailEditDTO> GenerateSerialDetailsByReceiptSerialDetails(
            List<receipt_serial_detail> serialMiddles)
        {
            // Maps the receipt serial rows straight to edit DTOs with AutoMapper, so every
            // property that has a mapping comes across as it is.
            return WmsAutoMapper.Mapper.Map<List<receipt_serial_detail>, List<ReceiptSerialDetailEditDTO>>(serialMiddles);
        }
    }
}
