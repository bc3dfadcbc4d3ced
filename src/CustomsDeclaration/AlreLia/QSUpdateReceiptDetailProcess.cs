/*
 * Applies an edit of one receipt detail line. Init registers the receipt and line IDs with the
 * cached related data, and every later read of the detail goes back through that cache, so Init
 * must run first. Execute then runs its steps in a fixed order: an existence check, a quantity
 * check, category-based defaults, writes to the detail's lot and UDF records, a batch update of
 * the line's serial detail rows, and writes back to the SKU and SKU UDF records.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.EdmxService.Process.CustomsDeclare;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using System;

namespace SCM.WMS7.Service.CustomsDeclaration.AlreLia
{
    public class QSUpdateReceiptDetailProcess
    {
        #region 私有变量
        /// <summary>
        /// Used only for the batch update of serial detail rows; the other writes go to records
        /// returned by the two caches.
        /// </summary>
        private SCM.WMS7.Service.Common.EFEx.UnitOfWorkWrap<scmwmsContext> unitOfWork;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public QSUpdateReceiptDetailProcess(SCM.WMS7.Service.Common.EFEx.UnitOfWorkWrap<scmwmsContext> unitOfWork, SCM.WMS7.Service.Common.Cache.CacheReceiptRelatedData relatedData, SCM.WMS7.Service.Common.CacheOwnerInfo ownerInfo)
        {
            this.unitOfWork = unitOfWork;
            this.relatedData = relatedData;
            this.ownerInfo = ownerInfo;
        }

        private SCM.WMS7.Service.Common.Cache.CacheReceiptRelatedData relatedData;

        private SCM.WMS7.Service.Common.CacheOwnerInfo ownerInfo;

        private DTO.Edit.ReceiptDetailEditDTO editDto;

        /// <summary>
        /// Re-read from the cache on each access rather than stored here; CheckDetailExist treats a
        /// null result as a missing or deleted line.
        /// </summary>
        private receipt_detail ReceiptDetail
        {
            get
            {
                return relatedData.GetDetail();
            }
        }

        /// <summary>
        /// Looked up again on each access, from the detail's OWNER_ID and SKU_ID, so ReceiptDetail
        /// must already be non-null.
        /// </summary>
        private string SkuCategory
        {
            get
            {                
                //因为之前SKU_UDF5和OWNER_ID都是SKU信息页面外键ID，寻找带出的SKU_UDF5即为品类
                return ownerInfo.GetSkuUdf(ReceiptDetail.OWNER_ID,ReceiptDetail.SKU_ID)?.SKU_UDF5;
            }
        }
        #endregion

        public void Init(DTO.Edit.ReceiptDetailEditDTO editDto)
        {
            this.editDto = editDto;
            // The receipt is registered before the line, and both must be registered before any
            // member reads ReceiptDetail.
            relatedData.Register(editDto.RECEIPT_ID);
            relatedData.RegisterDetail(editDto.LINE_ID);
        }

        public void Execute()
        {
            // The quantity check sees RD_UDF5 as the caller sent it, before SetDefault may fill
            // it. The serial rows are updated after SetDefault, so they receive any computed
            // EXPIRE_DATE.
            CheckDetailExist();
            CheckQtyIsMoreExpected();
            SetDefault();
            UpdateReceiptDetail();
            UpdateSerialDetail();
            UpdateSku();
        }

        /// <summary>
        /// 根据品类设置默认值
        /// </summary>
        private void SetDefault()
        {
            // An incoming EXPIRE_DATE is overwritten for this category. Example: a produce date on
            // the first of a month yields the last day of the previous month, four years later.
            if (editDto.PRODUCE_DATE.HasValue && SkuCategory == "隐适美产品")
            {
                //隐适美失效日期计算公式：生产日期+4年-1天
                editDto.EXPIRE_DATE = editDto.PRODUCE_DATE.Value.AddYears(4).AddDays(-1);
            }
            // Only an empty RD_UDF5 is filled, with the quantity still open: expected 10 and
            // received 4 gives "6".
            if (string.IsNullOrEmpty(editDto.RD_UDF5) && SkuCategory.IsIn(new string[] { "隐适美产品", "罗慕产品" }))
            {
                editDto.RD_UDF5 = Convert.ToString(ReceiptDetail.EXPECTED_QTY - ReceiptDetail.RECEIVED_QTY);
            }
        }

        private void UpdateReceiptDetail()
        {
            // Both cached records are passed to DTO.AutoMapper.Extend with the edit DTO, including
            // any values SetDefault has just set.
            DTO.AutoMapper.Extend(relatedData.GetDetailLot(), editDto);
            DTO.AutoMapper.Extend(relatedData.GetDetailUdf(), editDto);
            // On every edit the detail's CREATED_BY and CREATED_DATE are set to the current login
            // user and the local time.
            ReceiptDetail.CREATED_BY = UserSession.UserContext.GetLoginUser().UserID;
            ReceiptDetail.CREATED_DATE = DateTime.Now;
        }

        private void UpdateSerialDetail()
        {
            var queryModel = new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel();
            queryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem { Field = nameof(receipt_serial_detail.RECEIPT_ID), Value = editDto.RECEIPT_ID });
            queryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem { Field = nameof(receipt_serial_detail.RECEIPT_LINE_ID), Value = editDto.LINE_ID });
            // Every serial detail row with this RECEIPT_ID and RECEIPT_LINE_ID gets the same dates
            // and lot attributes as the edited line. Null values in the DTO are written as well.
            unitOfWork.BatchUpdate<receipt_serial_detail>(queryModel, x => new receipt_serial_detail
            {
                PRODUCE_DATE = editDto.PRODUCE_DATE,
                EXPIRE_DATE = editDto.EXPIRE_DATE,
                LOT_ATTR02 = editDto.LOT_ATTR02,
                LOT_ATTR06 = editDto.LOT_ATTR06,
                LOT_ATTR14 = editDto.LOT_ATTR14,
                LOT_ATTR07 = editDto.LOT_ATTR07,
                LOT_ATTR05 = editDto.LOT_ATTR05,
                LOT_ATTR18 = editDto.LOT_ATTR18,
                EXTERNAL_LOT = editDto.EXTERNAL_LOT,
            });
        }

        private void UpdateSku()
        {
            // 64 改 LOT_ATTR02编辑,批准文号
            // 71 改 RD_UDF19 编辑，生产工厂名
            // 65 改 LOT_ATTR05 编辑，产地
            var sku = ownerInfo.GetSku(ReceiptDetail.OWNER_ID, ReceiptDetail.SKU_ID);
            // Each record is written only when found; a missing SKU or SKU UDF record is skipped
            // without error.
            if (sku != null)
            {
                sku.CHINESE_MEDICINE_APPROVAL_NO = editDto.LOT_ATTR02;
                sku.FACTORY_NAME = editDto.RD_UDF19;
                sku.COUNTRY_OF_ORIGIN = editDto.LOT_ATTR05;
            }
            var skuUdf = ownerInfo.GetSkuUdf(ReceiptDetail.OWNER_ID, ReceiptDetail.SKU_ID);
            if (skuUdf != null)
            {
                // RD_UDF17 and RD_UDF18 from the line are copied to the SKU's UDF6 and UDF7.
                skuUdf.SKU_UDF6 = editDto.RD_UDF17;
                skuUdf.SKU_UDF7 = editDto.RD_UDF18;
            }
        }

        private void CheckDetailExist()
        {
            if (ReceiptDetail == null)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("入库明细不存在或已被删除");
            }
        }

        private void CheckQtyIsMoreExpected()
        {
            // RD_UDF5 holds the quantity still to receive, as text. Example: expected 10 and
            // received 4 leaves 6, so "7" is rejected and "6" passes.
            var qty = editDto.RD_UDF5.ToDecimal();
            var ruleQty = ReceiptDetail.EXPECTED_QTY - ReceiptDetail.RECEIVED_QTY;
            if (qty > ruleQty)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("待收数量不能大于预期量");
            }
        }
    }
}
