/*
 * Handles confirmation after an emergency QC release. Exceute sets the history row's result to
 * Normal. QcBuilderInvTransferDetail turns the same row into a transfer detail that moves the
 * row's QC quantity from where the row's stock now sits into the Normal property.
 */
using AutoMapper;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.CustomsDeclaration.SYDATEC.Validation;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.InvOp;

namespace SCM.WMS7.Service.CustomsDeclaration.SYDATEC
{
    public class QcReplenishmentConfirmProcess : Common.Processor.IRequestProcessor<qc_detail_history>
    {
        #region methods

        public void Exceute(qc_detail_history request)
        {
            QcResultComplete(request);
        }

        /// <summary>
        /// 质检单结果方法
        /// </summary>
        /// <param name="data"></param>
        public void QcResultComplete(qc_detail_history data)
        {
            // Writes the enum name as a string, because QC_RESULT_SC stores the code in text form.
            data.QC_RESULT_SC = SkuPropertyType.Normal.ToString();
        }

        /// <summary>
        /// 构造调整库存入参
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public InvTransferDetailEditDTO QcBuilderInvTransferDetail(qc_detail_history item)
        {
            InvTransferDetailEditDTO dto = new InvTransferDetailEditDTO();

            dto.Extend(item);
            dto.Extend(item, "FROM_");
            dto.Extend(item, "TO_");
            // After the Extend copies, the FROM_ fields are overwritten with the row's TO_ values,
            // so the source is where the QC stock sits now rather than where it came from.
            dto.FROM_LOT = item.TO_LOT;
            dto.FROM_LOC = item.TO_LOC;
            dto.FROM_LPN_ID = item.TO_LPN_ID;
            dto.FROM_CASE_ID = item.TO_CASE_ID;
            dto.FROM_KEY_LOT = item.TO_KEY_LOT;
            dto.TRANSFER_QTY = item.QC_QTY;
            dto.TO_SKU_PROPERTY = SkuPropertyType.Normal.ToString();
            return dto;
        }
        #endregion
    }
}
