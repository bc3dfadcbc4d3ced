using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using System.Linq.Expressions;
using SCM.Contract.WMS7;
using SCM.Contract.Common;
using SCM.WMS7.Service.CreateOrder;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Inv;
using Quantum.Framework;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 回流进口 Implement
    /// </summary>
    public partial class BRINEZOService : Common.ApplicationService.AppServiceBase
    {
        #region 质检完成联动操作
        /// <summary>
        /// 质检完成后生成库存转移并一键确认
        /// </summary>
        /// <param name="itemQc"></param>
        /// <param name="invList"></param>
        /// <param name="qcType"></param>
        /// <param name="qcResult"></param>
        /// <param name="qcDetails"></param>
        private void CreateAndOneClickConfirm(qc itemQc, List<vinventory> invList, string qcType, string qcResult, List<qc_detail> qcDetails)
        {
            // An empty or null inventory list means there is nothing to move, so no transfer is
            // created and the inventory transfer service is never resolved.
            if (invList == null || !invList.Any()) return;

            var invService = unity.Resolve<SCM.WMS7.Service.Inv.InvTransferServiceNew>();
            var skuRuleCache = unity.Resolve<CacheOwnerInfo>();
            var packCache = unity.Resolve<ISkuPackService>();
            InvTransferEditDTO model = new InvTransferEditDTO()
            {
                TRANSFER_TYPE_SC = QcConstant.TransferType,
                TRANSFER_MODE_SC = QcConstant.TransferMode,
                ORDER_FROM_SC = QcConstant.OrderFrom,
                TRANSFER_REASON_SC = QcConstant.TransferReasonType,
                OWNER_ID = itemQc.OWNER_ID,
                InvTransferDetails = new List<InvTransferDetailEditDTO>()
            };
            // Rules for every SKU are loaded up front so that GetSkuRule inside the loop can find
            // them. They are loaded under the first item's owner, so the list is expected to hold
            // a single owner.
            skuRuleCache.AddSkuRules(invList.First().OWNER_ID, invList.Select(s => s.SKU_ID).Distinct().ToArray());
            // Every distinct pack is registered before the loop, because Init below is called once
            // per row with one of these pack IDs.
            packCache.Register(invList.Select(s => s.PACK_ID).Distinct().ToList());
            foreach (var _invItem in invList)
            {
                if (_invItem == null)
                {
                    continue;
                }
                // Init sets packCache.EAPack for this row's pack, and the detail below reads
                // UOM_ID from it. It must run before the detail is built, or the previous row's
                // unit would be used.
                packCache.Init(_invItem.PACK_ID);
                // Every source field is copied unchanged to the target, and the whole available
                // quantity is moved. The only field meant to differ is TO_SKU_PROPERTY, which the
                // branch below sets.
                var detail = new InvTransferDetailEditDTO()
                {
                    TRANSFER_STATUS_SC = (int)InvConstant.CodeInvTransferDetailTransferStatus.Transfered,
                    OWNER_ID = _invItem.OWNER_ID,
                    SKU_ID = _invItem.SKU_ID,
                    SKU_NAME = _invItem.SKU_NAME,
                    TO_SKU_ID = _invItem.SKU_ID,
                    TO_SKU_NAME = _invItem.SKU_NAME,
                    TRANSFER_QTY = _invItem.AVAILABLE_QTY,
                    TRANSFER_ALLOCATED_QTY = 0,
                    TRANSFER_CONFIRM_QTY = 0,
                    PACK_ID = _invItem.PACK_ID,
                    TO_PACK_ID = _invItem.PACK_ID,
                    UOM_ID = packCache.EAPack.UOM_ID,
                    EA_UOM_ID = packCache.EAPack.UOM_ID,
                    FROM_LOT = _invItem.LOT,
                    FROM_KEY_LOT = _invItem.KEY_LOT,
                    FROM_LOC = _invItem.LOC,
                    FROM_LPN_ID = _invItem.LPN_ID,
                    FROM_CASE_ID = _invItem.CASE_ID,
                    FROM_SKU_PROPERTY = _invItem.SKU_PROPERTY,
                    FROM_EXTERNAL_LOT = _invItem.EXTERNAL_LOT,
                    FROM_PRODUCE_DATE = _invItem.PRODUCE_DATE,
                    FROM_EXPIRE_DATE = _invItem.EXPIRE_DATE,
                    FROM_VENDOR_ID = _invItem.VENDOR_ID,
                    FROM_LOT_ATTR01 = _invItem.LOT_ATTR01,
                    FROM_LOT_ATTR02 = _invItem.LOT_ATTR02,
                    FROM_LOT_ATTR03 = _invItem.LOT_ATTR03,
                    FROM_LOT_ATTR04 = _invItem.LOT_ATTR04,
                    FROM_LOT_ATTR05 = _invItem.LOT_ATTR05,
                    FROM_LOT_ATTR06 = _invItem.LOT_ATTR06,
                    FROM_LOT_ATTR07 = _invItem.LOT_ATTR07,
                    FROM_LOT_ATTR08 = _invItem.LOT_ATTR08,
                    FROM_LOT_ATTR09 = _invItem.LOT_ATTR09,
                    FROM_LOT_ATTR10 = _invItem.LOT_ATTR10,
                    FROM_LOT_ATTR11 = _invItem.LOT_ATTR11,
                    FROM_LOT_ATTR12 = _invItem.LOT_ATTR12,
                    FROM_LOT_ATTR13 = _invItem.LOT_ATTR13,
                    FROM_LOT_ATTR14 = _invItem.LOT_ATTR14,
                    FROM_LOT_ATTR15 = _invItem.LOT_ATTR15,
                    FROM_RECEIPT_DATE = _invItem.RECEIPT_DATE,
                    TO_LOT = _invItem.LOT,
                    TO_KEY_LOT = _invItem.KEY_LOT,
                    TO_LOC = _invItem.LOC,
                    TO_LPN_ID = _invItem.LPN_ID,
                    TO_CASE_ID = _invItem.CASE_ID,
                    TO_RECEIPT_DATE = _invItem.RECEIPT_DATE,
                    SKU_OWNER_ID = _invItem.SKU_OWNER_ID,
                    SHELF_LIFE_DAYS = skuRuleCache.GetSkuRule(_invItem.OWNER_ID, _invItem.SKU_ID).SHELF_LIFE_DAYS,
                    TO_LOT_ATTR01 = _invItem.LOT_ATTR01,
                    TO_LOT_ATTR02 = _invItem.LOT_ATTR02,
                    TO_LOT_ATTR03 = _invItem.LOT_ATTR03,
                    TO_LOT_ATTR04 = _invItem.LOT_ATTR04,
                    TO_LOT_ATTR05 = _invItem.LOT_ATTR05,
                    TO_LOT_ATTR06 = _invItem.LOT_ATTR06,
                    TO_LOT_ATTR07 = _invItem.LOT_ATTR07,
                    TO_LOT_ATTR08 = _invItem.LOT_ATTR08,
                    TO_LOT_ATTR09 = _invItem.LOT_ATTR09,
                    TO_LOT_ATTR10 = _invItem.LOT_ATTR10,
                    TO_LOT_ATTR11 = _invItem.LOT_ATTR11,
                    TO_LOT_ATTR12 = _invItem.LOT_ATTR12,
                    TO_LOT_ATTR13 = _invItem.LOT_ATTR13,
                    TO_LOT_ATTR14 = _invItem.LOT_ATTR14,
                    TO_LOT_ATTR15 = _invItem.LOT_ATTR15,
                    TO_SKU_PROPERTY = qcResult,
                    TO_EXTERNAL_LOT = _invItem.EXTERNAL_LOT,
                    TO_PRODUCE_DATE = _invItem.PRODUCE_DATE,
                    TO_EXPIRE_DATE = _invItem.EXPIRE_DATE,
                    TO_VENDOR_ID = _invItem.VENDOR_ID,
                };
                //原商品存在备注    
                if (qcType == "1" && qcDetails.Any(c => c.SKU_ID == _invItem.SKU_ID && c.OWNER_ID == _invItem.OWNER_ID && !string.IsNullOrEmpty(c.QCD_REMARK)))
                {
                    // In the first-stage inspection, a remark on any line for the same SKU and
                    // owner sends all of that SKU's stock to "CHECK" instead of the submitted
                    // result. For example, with result "GOOD" and one remarked line for SKU A,
                    // every SKU A row gets "CHECK".
                    detail.TO_SKU_PROPERTY = "CHECK";
                }
                else
                {
                    // This repeats the value set in the initializer, so both branches always
                    // assign the property explicitly.
                    detail.TO_SKU_PROPERTY = qcResult;
                }

                model.InvTransferDetails.Add(detail);

            }

            // Null rows are skipped, so the list can still be empty here. In that case no transfer
            // is created or confirmed.
            if (model.InvTransferDetails.Count > 0)
                invService.CreateAndOneClickConfirm(model);
        }


        /// <summary>
        /// 质检完成后生成库存转移并一键确认
        /// </summary>
        /// <param name="invList"></param>
        /// <param name="qcType"></param>
        /// <param name="qcResult"></param>
        /// <param name="qcDetails"></param>
        private void CreateAndOneClickConfirmNew(List<vinventory> invList, string qcType, string qcResult, List<qc_detail> qcDetails)
        {
            // This variant takes the owner from the first inventory row instead of a QC header. It
            // creates details with status Finish rather than Transfered.
            if (invList == null || !invList.Any()) return;

            var invService = unity.Resolve<SCM.WMS7.Service.Inv.InvTransferServiceNew>();
            var skuRuleCache = unity.Resolve<CacheOwnerInfo>();
            var packCache = unity.Resolve<ISkuPackService>();
            // The transfer header and the SKU rule preload both use this owner, so all rows are
            // expected to share it.
            var ownerId = invList.First().OWNER_ID;
            InvTransferEditDTO model = new InvTransferEditDTO()
            {
                TRANSFER_TYPE_SC = QcConstant.TransferType,
                TRANSFER_MODE_SC = QcConstant.TransferMode,
                ORDER_FROM_SC = QcConstant.OrderFrom,
                TRANSFER_REASON_SC = QcConstant.TransferReasonType,
                OWNER_ID = ownerId,
                InvTransferDetails = new List<InvTransferDetailEditDTO>()
            };
            skuRuleCache.AddSkuRules(invList.First().OWNER_ID, invList.Select(s => s.SKU_ID).Distinct().ToArray());
            packCache.Register(invList.Select(s => s.PACK_ID).Distinct().ToList());
            foreach (var _invItem in invList)
            {
                if (_invItem == null)
                {
                    continue;
                }
                // This must come before the detail is built, because EAPack is read from the pack
                // set here.
                packCache.Init(_invItem.PACK_ID);
                var detail = new InvTransferDetailEditDTO()
                {
                    TRANSFER_STATUS_SC = (int)InvConstant.CodeInvTransferDetailTransferStatus.Finish,
                    OWNER_ID = _invItem.OWNER_ID,
                    SKU_ID = _invItem.SKU_ID,
                    SKU_NAME = _invItem.SKU_NAME,
                    TO_SKU_ID = _invItem.SKU_ID,
                    TO_SKU_NAME = _invItem.SKU_NAME,
                    TRANSFER_QTY = _invItem.AVAILABLE_QTY,
                    TRANSFER_ALLOCATED_QTY = 0,
                    TRANSFER_CONFIRM_QTY = 0,
                    PACK_ID = _invItem.PACK_ID,
                    TO_PACK_ID = _invItem.PACK_ID,
                    UOM_ID = packCache.EAPack.UOM_ID,
                    EA_UOM_ID = packCache.EAPack.UOM_ID,
                    FROM_LOT = _invItem.LOT,
                    FROM_KEY_LOT = _invItem.KEY_LOT,
                    FROM_LOC = _invItem.LOC,
                    FROM_LPN_ID = _invItem.LPN_ID,
                    FROM_CASE_ID = _invItem.CASE_ID,
                    FROM_SKU_PROPERTY = _invItem.SKU_PROPERTY,
                    FROM_EXTERNAL_LOT = _invItem.EXTERNAL_LOT,
                    FROM_PRODUCE_DATE = _invItem.PRODUCE_DATE,
                    FROM_EXPIRE_DATE = _invItem.EXPIRE_DATE,
                    FROM_VENDOR_ID = _invItem.VENDOR_ID,
                    FROM_LOT_ATTR01 = _invItem.LOT_ATTR01,
                    FROM_LOT_ATTR02 = _invItem.LOT_ATTR02,
                    FROM_LOT_ATTR03 = _invItem.LOT_ATTR03,
                    FROM_LOT_ATTR04 = _invItem.LOT_ATTR04,
                    FROM_LOT_ATTR05 = _invItem.LOT_ATTR05,
                    FROM_LOT_ATTR06 = _invItem.LOT_ATTR06,
                    FROM_LOT_ATTR07 = _invItem.LOT_ATTR07,
                    FROM_LOT_ATTR08 = _invItem.LOT_ATTR08,
                    FROM_LOT_ATTR09 = _invItem.LOT_ATTR09,
                    FROM_LOT_ATTR10 = _invItem.LOT_ATTR10,
                    FROM_LOT_ATTR11 = _invItem.LOT_ATTR11,
                    FROM_LOT_ATTR12 = _invItem.LOT_ATTR12,
                    FROM_LOT_ATTR13 = _invItem.LOT_ATTR13,
                    FROM_LOT_ATTR14 = _invItem.LOT_ATTR14,
                    FROM_LOT_ATTR15 = _invItem.LOT_ATTR15,
                    FROM_RECEIPT_DATE = _invItem.RECEIPT_DATE,
                    TO_LOT = _invItem.LOT,
                    TO_KEY_LOT = _invItem.KEY_LOT,
                    TO_LOC = _invItem.LOC,
                    TO_LPN_ID = _invItem.LPN_ID,
                    TO_CASE_ID = _invItem.CASE_ID,
                    TO_RECEIPT_DATE = _invItem.RECEIPT_DATE,
                    SKU_OWNER_ID = _invItem.SKU_OWNER_ID,
                    SHELF_LIFE_DAYS = skuRuleCache.GetSkuRule(_invItem.OWNER_ID, _invItem.SKU_ID).SHELF_LIFE_DAYS,
                    TO_LOT_ATTR01 = _invItem.LOT_ATTR01,
                    TO_LOT_ATTR02 = _invItem.LOT_ATTR02,
                    TO_LOT_ATTR03 = _invItem.LOT_ATTR03,
                    TO_LOT_ATTR04 = _invItem.LOT_ATTR04,
                    TO_LOT_ATTR05 = _invItem.LOT_ATTR05,
                    TO_LOT_ATTR06 = _invItem.LOT_ATTR06,
                    TO_LOT_ATTR07 = _invItem.LOT_ATTR07,
                    TO_LOT_ATTR08 = _invItem.LOT_ATTR08,
                    TO_LOT_ATTR09 = _invItem.LOT_ATTR09,
                    TO_LOT_ATTR10 = _invItem.LOT_ATTR10,
                    TO_LOT_ATTR11 = _invItem.LOT_ATTR11,
                    TO_LOT_ATTR12 = _invItem.LOT_ATTR12,
                    TO_LOT_ATTR13 = _invItem.LOT_ATTR13,
                    TO_LOT_ATTR14 = _invItem.LOT_ATTR14,
                    TO_LOT_ATTR15 = _invItem.LOT_ATTR15,
                    TO_SKU_PROPERTY = qcResult,
                    TO_EXTERNAL_LOT = _invItem.EXTERNAL_LOT,
                    TO_PRODUCE_DATE = _invItem.PRODUCE_DATE,
                    TO_EXPIRE_DATE = _invItem.EXPIRE_DATE,
                    TO_VENDOR_ID = _invItem.VENDOR_ID,
                };
                //原商品存在备注    
                if (qcType == "1" && qcDetails.Any(c => c.SKU_ID == _invItem.SKU_ID && c.OWNER_ID == _invItem.OWNER_ID && !string.IsNullOrEmpty(c.QCD_REMARK)))
                {
                    // A remark on a first-stage line for the same SKU and owner overrides the
                    // submitted result with "CHECK".
                    detail.TO_SKU_PROPERTY = "CHECK";
                }
                else
                {
                    detail.TO_SKU_PROPERTY = qcResult;
                }
                model.InvTransferDetails.Add(detail);
            }

            if (model.InvTransferDetails.Count > 0)
            {
                // The inventory rows are handed to the transfer service before it creates and
                // confirms, so it works from these rows. The order of the two calls matters.
                invService.SetInvs(invList);
                invService.CreateAndOneClickConfirm(model);
            }
        }

        #endregion

        #region 质检界面操作
        /// <summary>
        /// 根据批次号+商品ID获取明细
        /// </summary>
        /// <param name="inspectId"></param>
        /// <param name="skuId"></param>
        /// <param name="extLot"></param>
        /// <returns></returns>
        public object GetQcDetailBySkuIdAndLot(string inspectId, string qcType, string skuId, string extLot)
        {
            // Lines are matched on both SKU and external batch. When several lines match, only the
            // first is shown.
            var details = GetQcDetail(inspectId).Where(c => c.SKU_ID == skuId && c.EXTERNAL_LOT == extLot).ToList();

            if (details.Count == 0)
            {
                // An empty object tells the caller that no line matches. Callers must not expect
                // any of the fields below.
                return new { };
            }

            var detail = details.First();
            // Each inspection stage keeps its own result in separate UDF fields. Stage "1" uses
            // UDF2 to UDF5, and any other value uses UDF6 to UDF9, mirroring how
            // CommonSaveQcDetail writes them.
            if (qcType == "1")
            {
                return new
                {
                    QC_ID = detail.QC_ID,
                    LINE_ID = detail.LINE_ID,
                    SKU_ID = detail.SKU_ID,
                    SKU_NAME = detail.SKU_NAME,
                    EXTERNAL_LOT = detail.EXTERNAL_LOT,
                    QC_RESULT_SC = detail.QCD_UDF2,
                    QCD_UDF3 = detail.QCD_UDF3,
                    GOOD_QTY = string.IsNullOrEmpty(detail.QCD_UDF4) ? 0M : decimal.Parse(detail.QCD_UDF4),
                    DAMAGE_QTY = string.IsNullOrEmpty(detail.QCD_UDF5) ? 0M : decimal.Parse(detail.QCD_UDF5),
                    qcTypes = qcType
                };
            }
            else
            {
                return new
                {
                    QC_ID = detail.QC_ID,
                    LINE_ID = detail.LINE_ID,
                    SKU_ID = detail.SKU_ID,
                    SKU_NAME = detail.SKU_NAME,
                    EXTERNAL_LOT = detail.EXTERNAL_LOT,
                    QC_RESULT_SC = detail.QCD_UDF6,
                    QCD_UDF3 = detail.QCD_UDF7,
                    GOOD_QTY = string.IsNullOrEmpty(detail.QCD_UDF8) ? 0M : decimal.Parse(detail.QCD_UDF8),
                    DAMAGE_QTY = string.IsNullOrEmpty(detail.QCD_UDF9) ? 0M : decimal.Parse(detail.QCD_UDF9),
                    qcTypes = qcType
                };
            }
        }

#if CANNOT_COMPILE // never called; GetQcItemByQcDetail is written nowhere in the tree
        /// <summary>
        /// 根据批次号+商品ID获取明细
        /// </summary>
        /// <param name="inspectId"></param>
        /// <param name="skuId"></param>
        /// <param name="extLot"></param>
        /// <returns></returns>
        public List<object> GetQcItemBySkuIdAndLot(string inspectId, string qcType, string skuId, string extLot)
        {
            var qcList = GetQcDetail(inspectId);
            var list = qcList.Where(c => c.SKU_ID == skuId && c.EXTERNAL_LOT == extLot).ToList();
            // This returns every matching line, not just the first one as in
            // GetQcDetailBySkuIdAndLot.
            return GetQcItemByQcDetail(list, qcType).ToList();
        }
#endif

        /// <summary>
        /// 保存质检特征数据
        /// </summary>
        /// <param name="inspectId"></param>
        /// <param name="detailDto"></param>
        /// <param name="qcType"></param>
        /// <param name="qcRemark"></param>
        /// <param name="isConcession"></param>
        /// <param name="concessionReason"></param>
        public void SaveQcDetail(string inspectId, QcDetailEditDTO detailDto, string qcType, string qcRemark, bool isConcession = false, string concessionReason = "")
        {
            var qcDetail = GetQcDetail(inspectId);
            CommonSaveQcDetail(qcDetail, detailDto, qcType, qcRemark, isConcession, concessionReason);
        }

#if CANNOT_COMPILE // never called; it runs CommonSaveQcDetailNew, left out below
        /// <summary>
        /// 保存质检特征数据_新加方法
        /// </summary>
        /// <param name="inspectId"></param>
        /// <param name="detailDto"></param>
        /// <param name="qcType"></param>
        /// <param name="qcRemark"></param>
        /// <param name="isConcession"></param>
        /// <param name="concessionReason"></param>
        public void SaveQcDetailNew(string inspectId, QcDetailEditDTO detailDto, string qcType, string qcRemark, bool isConcession = false, string concessionReason = "")
        {
            // This differs from SaveQcDetail only in how the lines are loaded and in which save
            // routine it calls.
            var qcDetail = GetQcDetail(inspectId, "", true);
            CommonSaveQcDetailNew(qcDetail, detailDto, qcType, qcRemark, isConcession, concessionReason);
        }
#endif

        /// <summary>
        /// This writes one inspection stage's result for the SKU and batch in detailDto. It then
        /// either creates the result or moves stock, or only commits the field updates.
        /// </summary>
        private void CommonSaveQcDetail(List<qc_detail> qcDetail, QcDetailEditDTO detailDto, string qcType, string qcRemark, bool isConcession = false, string concessionReason = "")
        {
            var isCommon = qcType == "1";
            if (!isCommon)
            {
                // This check runs over every line of the inspection before narrowing to one SKU
                // and batch. A single remarked line without a first-stage result blocks the second
                // stage for all goods.
                if (qcDetail.Any(c => string.IsNullOrEmpty(c.QCD_UDF2) && !string.IsNullOrEmpty(c.QCD_REMARK)))
                {
                    throw new BusinessException("请先完成外观质检");
                }
            }
            // From here on, only the lines for the submitted SKU and external batch are changed.
            qcDetail = qcDetail.Where(c => c.SKU_ID == detailDto.SKU_ID && c.EXTERNAL_LOT == detailDto.EXTERNAL_LOT).ToList();

            foreach (var item in qcDetail)
            {
                if (isCommon)
                {
                    //新的修改质检结果
                    if (item.QC_STATUS_SC == QcStatus.New)
                    {
                        item.QCD_UDF2 = detailDto.QC_RESULT_SC;

                        item.QCD_UDF3 = detailDto.QCD_UDF3;
                        // If nothing has been inspected yet, the expected quantity is used. For
                        // example, QC_QTY 0 with EXPECTED_QTY 20 becomes 20, while an existing 15
                        // is kept.
                        item.QC_QTY = item.QC_QTY == 0 ? item.EXPECTED_QTY : item.QC_QTY;
                        item.QCD_QTY = 0;
                        item.QC_SKIP_QTY = 0;
                        item.QCD_SKIP_QTY = 0;
                    }
                    //合格数、破损数
                    item.QCD_UDF4 = detailDto.GOOD_QTY.ToString();
                    item.QCD_UDF5 = detailDto.DAMAGE_QTY.ToString();
                }
                else
                {
                    // The second-stage result is written only once, while UDF7 is empty. Counts
                    // are replaced on every save.
                    if (string.IsNullOrEmpty(item.QCD_UDF7))
                    {
                        item.QCD_UDF6 = detailDto.QC_RESULT_SC;
                        item.QCD_UDF7 = detailDto.QCD_UDF3;
                    }
                    item.QCD_UDF8 = detailDto.GOOD_QTY.ToString();
                    item.QCD_UDF9 = detailDto.DAMAGE_QTY.ToString();
                }
            }

            // The QC headers for the affected lines are loaded so the result or move step can work
            // per header.
            var itemIds = qcDetail.Select(c => c.QC_ID).Distinct().ToList();
            var qcList = repo.GetByIDs<qc>(x => x.QC_ID, itemIds);

            string qcResult = string.Empty;
            if (isCommon)
            {
                //1=外观质检；
                qcDetail = qcDetail.Where(c => c.QC_STATUS_SC == QcStatus.New).ToList();
                if (qcDetail.Count == 0)
                {
                    unitOfWork.Commit();
                    return;
                }
                qcResult = CreateQcResultAndConfirm(qcList, qcDetail, qcType, detailDto.QC_RESULT_SC, qcRemark, isConcession, concessionReason);
            }
            else
            {
                // When any header is marked laboratory-complete, the field updates are saved but
                // no stock move is made.
                if (qcList.Any(c => c.QC_UDF1 == "实验室检完成"))
                {
                    unitOfWork.Commit();
                    return;
                }

                //2 = 包材质检；
                qcResult = CreateMoveAndConfirm(qcList, qcDetail, qcType, detailDto.QC_RESULT_SC);
            }

            // The result and move routines return a message instead of throwing. A non-empty
            // message means failure and is raised as a business error.
            if (!string.IsNullOrEmpty(qcResult))
            {
                throw new BusinessException(qcResult);
            }
        }
        #endregion
    }
}
