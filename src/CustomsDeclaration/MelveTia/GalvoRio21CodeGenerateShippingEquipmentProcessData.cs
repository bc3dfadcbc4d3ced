/*
 * Builds shipping-equipment rows for one shipping order line, one per print. Init must set the
 * order id, line id and print count before SkuId or GetProcessData is used. GetProcessData loads
 * the order line, creates an empty sku_udf if none exists, requires a sku_barcode, and then builds
 * each EQUIPMENT_NO from "21", the barcode's B_UDF1, "TH", a year letter, a month character and a
 * six-digit counter. The counter is kept in SKU_UDF9 (the year-month key) and SKU_UDF10 (the
 * count), starts again when the month changes, and is copied to the sku_udf rows of every other
 * SKU that shares the same B_UDF1.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using SCM.WMS7.WebApi;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.MelveTia
{
    /// <summary>
    /// 特定客户的出库单获取运输设备之前的处理
    /// </summary>
    public class GalvoRio21CodeGenerateShippingEquipmentProcessData : IGenerateShippingEquipmentDetailEditDTOProcess
    {
        /// <summary>
        /// Together with shippingOrderId, this is the composite key used to look up the
        /// shipping_order_detail.
        /// </summary>
        private decimal lineId;
        private int printCount;
        private string shippingOrderId;
        CrudRepositoryBase repo;

        private Quantum.FrameWorkCore.EFEx.UnitOfWork<Model.Models.scmwmsContext> unitOfWork;

        public GalvoRio21CodeGenerateShippingEquipmentProcessData(Quantum.Framework.IWmsWorkContext unity)
        {
            this.repo = unity.Resolve<CrudRepositoryBase>();
            this.unitOfWork = unity.Resolve<Quantum.FrameWorkCore.EFEx.UnitOfWork<Model.Models.scmwmsContext>>();
        }
        private List<ShippingEquipmentDetailEditDTO> processDatas;

        /// <summary>
        /// 进过本过程处理后的数据，会产生额外的运输设备
        /// </summary>
        public List<ShippingEquipmentDetailEditDTO> ProcessData { get { return processDatas; } }

        /// <summary>
        /// Stores values only. No lookup happens until SkuId or GetProcessData is called.
        /// </summary>
        public void Init(string shippingOrderId, decimal lineId, int printCount)
        {
            this.shippingOrderId = shippingOrderId;
            this.lineId = lineId;
            this.printCount = printCount;
        }

        /// <summary>
        /// Queries the repository again on each access instead of caching the detail.
        /// </summary>
        public string SkuId
        {
            get
            {
                Model.Models.shipping_order_detail shippingDetail = repo.GetByID<Model.Models.shipping_order_detail>(shippingOrderId, lineId);
                return shippingDetail.SKU_ID;

            }
        }

        /// <summary>
        /// If the order line is not found, this returns an empty list and stops there.
        /// </summary>
        public List<ShippingEquipmentDetailEditDTO> GetProcessData()
        {
            processDatas = new List<ShippingEquipmentDetailEditDTO>();
            Model.Models.shipping_order_detail shippingDetail = repo.GetByID<Model.Models.shipping_order_detail>(shippingOrderId, lineId);
            if (shippingDetail == null)
            {
                return processDatas;
            }
            Model.Models.sku_udf skuUdf = repo.GetByID<Model.Models.sku_udf>(shippingDetail.OWNER_ID, shippingDetail.SKU_ID);
            if (skuUdf == null)
            {
                skuUdf = new Model.Models.sku_udf()
                {
                    SKU_ID = shippingDetail.SKU_ID,
                    OWNER_ID = shippingDetail.OWNER_ID
                };
                // Committed at once so the new sku_udf row exists before the counter fields are
                // changed on it.
                repo.Insert(skuUdf);
                unitOfWork.Commit(true);
            }
            Model.Models.sku_barcode skuBarcode = repo.GetByID<Model.Models.sku_barcode>(shippingDetail.OWNER_ID, shippingDetail.SKU_ID);
            // Throws a BusinessException when no barcode exists for this owner and SKU.
            CheckSkuBarcodeExist(skuBarcode);
            // Read once, so every row in this call uses the same year-month key.
            var currentYear = DateTime.Now.Year;
            var currentMonth = DateTime.Now.Month;
            // Each iteration calls CalculateNumber, so the counter goes up once per printed row.
            // If printCount is 3 and the counter starts at 5, the rows end in 000006, 000007 and
            // 000008.
            for (int i = 0; i < printCount; i++)
            {
                // The SKU id and the line id are carried in the DRIVER_NAME and ID_CARD fields.
                processDatas.Add(new ShippingEquipmentDetailEditDTO()
                {
                    SHIPPING_ORDER_ID = shippingOrderId,
                    EQUIPMENT_NO = $"21{skuBarcode.B_UDF1}TH{GetLetterYear(currentYear)}{GetLetterMonth(currentMonth)}{CalculateNumber(currentYear, currentMonth, skuUdf, skuBarcode)}",
                    DRIVER_NAME = shippingDetail.SKU_ID,
                    ID_CARD = shippingDetail.LINE_ID.ToString()
                });
            }
            return processDatas;
        }
        private string CalculateNumber(int currentYear, int currentMonth, Model.Models.sku_udf skuUdf, Model.Models.sku_barcode skuBarcode)
        {
            // The month is not zero-padded. For example, March 2024 gives "20243" and November
            // 2024 gives "202411".
            var strKey = $"{currentYear}{currentMonth}";
            if (string.IsNullOrWhiteSpace(skuUdf.SKU_UDF9))
            {
                skuUdf.SKU_UDF9 = strKey;
                skuUdf.SKU_UDF10 = null;
            }
            // A stored key from another month clears the count, so numbering starts again at 1.
            if (skuUdf.SKU_UDF9 != strKey)//年月不一样了，重新计算年月
            {
                skuUdf.SKU_UDF9 = strKey;
                skuUdf.SKU_UDF10 = null;
            }

            if (string.IsNullOrWhiteSpace(skuUdf.SKU_UDF10))
            {
                skuUdf.SKU_UDF10 = "0";
            }
            // For example, a stored count of "41" becomes "42" and is returned as "000042".
            skuUdf.SKU_UDF10 = (skuUdf.SKU_UDF10.ToInt() + 1).ToString();

            // 修改货品扩展信息，需要保持所有相同的一致
            var groupSkuList = repo.GetByQuery<Model.Models.sku_barcode>(x => x.B_UDF1 == skuBarcode.B_UDF1 && x.SKU_ID != skuUdf.SKU_ID);
            // Finds other SKUs whose barcode shares this B_UDF1, so the whole group uses one
            // counter.
            if (!StringHelper.IsEmpty(groupSkuList))
            {
                var ownerIds = groupSkuList.Select(x => x.OWNER_ID).Distinct().ToList();
                var skuIds = groupSkuList.Select(x => x.SKU_ID).Distinct().ToList();
                // Owner ids and SKU ids are matched as separate lists, so this query can also
                // return owner and SKU pairs that are not in the group.
                foreach (var item in repo.GetByQuery<Model.Models.sku_udf>(x => skuIds.Contains(x.SKU_ID) && ownerIds.Contains(x.OWNER_ID)))
                {
                    // Keeps only exact owner and SKU pairs from the group, which removes the extra
                    // pairs matched by the query above.
                    if (groupSkuList.Any(x => x.OWNER_ID == item.OWNER_ID && x.SKU_ID == item.SKU_ID))
                    {
                        item.SKU_UDF9 = skuUdf.SKU_UDF9;
                        item.SKU_UDF10 = skuUdf.SKU_UDF10;
                    }
                }
            }
            // PadLeft does not truncate, so counts above 999999 come out longer than six digits.
            return skuUdf.SKU_UDF10.PadLeft(6, '0');
        }

        private void CheckSkuBarcodeExist(Model.Models.sku_barcode skuUdf)
        {
            if (skuUdf == null)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(Quantum.FrameWorkCore.WebUI.C.R("sku_barcode") + ",不能为空");
            }
        }

        /// <summary>
        /// 根据年份获取字母
        /// 
        /// </summary>
        /// <param name="year"></param>
        /// <returns></returns>
        public string GetLetterYear(int year)
        {
            // Years before 2010 give their last digit, so 2009 gives "9".
            if (year < 2010)
            {
                return (year % 10).ToString();
            }
            //英文字母不含：I，O，Z
            var strs = new char[] { 'A', 'B', 'C', 'D', 'E', 'F', 'G', 'H', 'J', 'K', 'L', 'M', 'N', 'P', 'Q', 'R', 'S', 'T', 'U', 'V', 'W', 'X', 'Y' };
            // With 23 letters (I, O and Z are left out), maxYear is 2033, and 2033 or later
            // throws.
            var maxYear = 2010 + strs.Length;
            if (year >= maxYear)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException($"当前年月{year}超过最大可计算年月{maxYear}");
            }
            var index = year - 2010;
            return strs[index].ToString();
        }
        public string GetLetterMonth(int month)
        {
            // Months 1 to 9 give their own digit.
            if (month < 10)
            {
                return month.ToString();
            }
            var strs = new char[] { 'A', 'B', 'C' };
            // Month 10 gives index 1, which is 'A', and month 12 gives 'C'.
            var index = month - 9;
            return strs[index - 1].ToString();
        }

    }
}
