/*
 * Applies the active attribute values of one lot template to every shipping-detail lot row found
 * for a comma-separated list of shipping order IDs. The method checks both inputs, then loads the
 * template's active rows, then loads the lot rows, and stops with a business error at the first
 * step that comes back empty. On each lot row, the thirty lot attributes plus factory code and
 * storage location are overwritten only where the template holds a non-blank value for that field
 * name. Date and decimal fields are converted from the template's text. Every row goes through the
 * repository's Update, and one commit follows; any failure in that phase surfaces as a single
 * generic business error.
 */
using System;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Extensions;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 出库信息服务
    /// </summary>
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// 批量修改批次属性
        /// </summary>
        /// <param name="shippingorderids"></param>
        public void BatchUpdateLotAttribute(string shippingorderids, string lottemplateId)
        {
            // Both arguments are required, and this is checked before any repository is touched.
            // Whitespace-only strings pass this check, because only null and empty are rejected.
            if (string.IsNullOrEmpty(shippingorderids) || string.IsNullOrEmpty(lottemplateId))
            {
                throw new BusinessException(C.R("请选择要修改的数据"));
            }
            var detailLotRepository = Unity.Resolve<CrudRepository<shipping_detail_lot>>();
            // Only template rows for this template ID with IS_ACTIVE equal to "Y" take part.
            // Inactive rows are ignored even if they carry values.
            var templateDetails = Unity.Resolve<CrudRepository<lot_template_detail>>().GetByQuery(p => p.LOT_TEMPLATE_ID == lottemplateId && p.IS_ACTIVE == "Y", true, false);
            // A template with no active rows would change nothing, so the method stops before
            // loading any lot rows.
            if (templateDetails == null || templateDetails.Count() <= 0)
            {
                throw new BusinessException(C.R("未找到对应的批次模板明细"));
            }
            // Split does not trim or drop blanks. For example, "A,B" yields ["A","B"], "A, B"
            // yields ["A"," B"], and a trailing comma adds an empty entry, each looked up exactly
            // as written.
            var orderIdList = shippingorderids.Split(',').ToList();
            // Lot rows are fetched by matching SHIPPING_ORDER_ID against the split list. An order
            // ID with no lot rows is simply absent from the result rather than reported.
            var detailLots = detailLotRepository.GetByIDs(p => p.SHIPPING_ORDER_ID, orderIdList, false);
            // The method fails only when none of the given orders has any lot rows; a partial
            // match still proceeds.
            if (detailLots == null || detailLots.Count() <= 0)
            {
                throw new BusinessException(C.R("未找到对应的出库明细"));
            }
            // The unit of work is resolved outside the try block, so a failure while resolving it
            // is not turned into the generic error below.
            var unitOfWork = Unity.Resolve<UnitOfWork<scmwmsContext>>();
            try
            {
                // Every matched row receives the same template values, so all selected orders end
                // up with identical attributes for each field the template sets.
                foreach (var detailLot in detailLots)
                {
                    // Each field follows the same rule: find the first template row whose
                    // LOT_ATTR_FIELD equals the property name, and keep the current value if that
                    // row is missing or its value is null, empty or whitespace. For example, a
                    // template with LOT_ATTR01 = "X" and LOT_ATTR02 = "  " sets LOT_ATTR01 to "X"
                    // and leaves LOT_ATTR02 unchanged. A template therefore cannot clear a field.
                    // If several rows name the same field, only the first one counts.
                    detailLot.LOT_ATTR01 = string.IsNullOrWhiteSpace(templateDetails.FirstOrDefault(x => x.LOT_ATTR_FIELD == "LOT_ATTR01")?.LOT_ATTR_VALUE) ? detailLot.LOT_ATTR01 : templateDetails.FirstOrDefault(x => x.LOT_ATTR_FIELD == "LOT_ATTR01").LOT_ATTR_VALUE;
                    detailLot.LOT_ATTR02 = string.IsNullOrWhiteSpace(templateDetails.FirstOrDefault(x => x.LOT_ATTR_FIELD == "LOT_ATTR02")?.LOT_ATTR_VALUE) ? detailLot.LOT_ATTR02 : templateDetails.FirstOrDefault(x => x.LOT_ATTR_FIELD == "LOT_ATTR02").LOT_ATTR_VALUE;
                    detailLot.LOT_ATTR03 = string.IsNullOrWhiteSpace(templateDetails.FirstOrDefault(x => x.LOT_ATTR_FIELD == "LOT_ATTR03")?.LOT_ATTR_VALUE) ? detailLot.LOT_ATTR03 : templateDetails.FirstOrDefault(x => x.LOT_ATTR_FIELD == "LOT_ATTR03").LOT_ATTR_VALUE;
                    detailLot.LOT_ATTR04 = string.IsNullOrWhiteSpace(templateDetails.FirstOrDefault(x => x.LOT_ATTR_FIELD == "LOT_ATTR04")?.LOT_ATTR_VALUE) ? detailLot.LOT_ATTR04 : templateDetails.FirstOrDefault(x => x.LOT_ATTR_FIELD == "LOT_ATTR04").LOT_ATTR_VALUE;
                    detailLot.LOT_ATTR05 = string.IsNullOrWhiteSpace(templateDetails.FirstOrDefault(x => x.LOT_ATTR_FIELD == "LOT_ATTR05")?.LOT_ATTR_VALUE) ? detailLot.LOT_ATTR05 : templateDetails.FirstOrDefault(x => x.LOT_ATTR_FIELD == "LOT_ATTR05").LOT_ATTR_VALUE;
                    detailLot.LOT_ATTR06 = string.IsNullOrWhiteSpace(templateDetails.FirstOrDefault(x => x.LOT_ATTR_FIELD == "LOT_ATTR06")?.LOT_ATTR_VALUE) ? detailLot.LOT_ATTR06 : templateDetails.FirstOrDefault(x => x.LOT_ATTR_FIELD == "LOT_ATTR06").LOT_ATTR_VALUE;
                    detailLot.LOT_ATTR07 = string.IsNullOrWhiteSpace(templateDetails.FirstOrDefault(x => x.LOT_ATTR_FIELD == "LOT_ATTR07")?.LOT_ATTR_VALUE) ? detailLot.LOT_ATTR07 : templateDetails.FirstOrDefault(x => x.LOT_ATTR_FIELD == "LOT_ATTR07").LOT_ATTR_VALUE;
                    detailLot.LOT_ATTR08 = string.IsNullOrWhiteSpace(templateDetails.FirstOrDefault(x => x.LOT_ATTR_FIELD == "LOT_ATTR08")?.LOT_ATTR_VALUE) ? detailLot.LOT_ATTR08 : templateDetails.FirstOrDefault(x => x.LOT_ATTR_FIELD == "LOT_ATTR08").LOT_ATTR_VALUE;
                    detailLot.LOT_ATTR09 = string.IsNullOrWhiteSpace(templateDetails.FirstOrDefault(x => x.LOT_ATTR_FIELD == "LOT_ATTR09")?.LOT_ATTR_VALUE) ? detailLot.LOT_ATTR09 : templateDetails.FirstOrDefault(x => x.LOT_ATTR_FIELD == "LOT_ATTR09").LOT_ATTR_VALUE;
                    detailLot.LOT_ATTR10 = string.IsNullOrWhiteSpace(templateDetails.FirstOrDefault(x => x.LOT_ATTR_FIELD == "LOT_ATTR10")?.LOT_ATTR_VALUE) ? detailLot.LOT_ATTR10 : templateDetails.FirstOrDefault(x => x.LOT_ATTR_FIELD == "LOT_ATTR10").LOT_ATTR_VALUE;
                    detailLot.LOT_ATTR11 = string.IsNullOrWhiteSpace(templateDetails.FirstOrDefault(x => x.LOT_ATTR_FIELD == "LOT_ATTR11")?.LOT_ATTR_VALUE) ? detailLot.LOT_ATTR11 : templateDetails.FirstOrDefault(x => x.LOT_ATTR_FIELD == "LOT_ATTR11").LOT_ATTR_VALUE;
                    detailLot.LOT_ATTR12 = string.IsNullOrWhiteSpace(templateDetails.FirstOrDefault(x => x.LOT_ATTR_FIELD == "LOT_ATTR12")?.LOT_ATTR_VALUE) ? detailLot.LOT_ATTR12 : templateDetails.FirstOrDefault(x => x.LOT_ATTR_FIELD == "LOT_ATTR12").LOT_ATTR_VALUE;
                    detailLot.LOT_ATTR13 = string.IsNullOrWhiteSpace(templateDetails.FirstOrDefault(x => x.LOT_ATTR_FIELD == "LOT_ATTR13")?.LOT_ATTR_VALUE) ? detailLot.LOT_ATTR13 : templateDetails.FirstOrDefault(x => x.LOT_ATTR_FIELD == "LOT_ATTR13").LOT_ATTR_VALUE;
                    detailLot.LOT_ATTR14 = string.IsNullOrWhiteSpace(templateDetails.FirstOrDefault(x => x.LOT_ATTR_FIELD == "LOT_ATTR14")?.LOT_ATTR_VALUE) ? detailLot.LOT_ATTR14 : templateDetails.FirstOrDefault(x => x.LOT_ATTR_FIELD == "LOT_ATTR14").LOT_ATTR_VALUE;
                    detailLot.LOT_ATTR15 = string.IsNullOrWhiteSpace(templateDetails.FirstOrDefault(x => x.LOT_ATTR_FIELD == "LOT_ATTR15")?.LOT_ATTR_VALUE) ? detailLot.LOT_ATTR15 : templateDetails.FirstOrDefault(x => x.LOT_ATTR_FIELD == "LOT_ATTR15").LOT_ATTR_VALUE;
                    detailLot.LOT_ATTR16 = string.IsNullOrWhiteSpace(templateDetails.FirstOrDefault(x => x.LOT_ATTR_FIELD == "LOT_ATTR16")?.LOT_ATTR_VALUE) ? detailLot.LOT_ATTR16 : templateDetails.FirstOrDefault(x => x.LOT_ATTR_FIELD == "LOT_ATTR16").LOT_ATTR_VALUE;
                    detailLot.LOT_ATTR17 = string.IsNullOrWhiteSpace(templateDetails.FirstOrDefault(x => x.LOT_ATTR_FIELD == "LOT_ATTR17")?.LOT_ATTR_VALUE) ? detailLot.LOT_ATTR17 : templateDetails.FirstOrDefault(x => x.LOT_ATTR_FIELD == "LOT_ATTR17").LOT_ATTR_VALUE;
                    detailLot.LOT_ATTR18 = string.IsNullOrWhiteSpace(templateDetails.FirstOrDefault(x => x.LOT_ATTR_FIELD == "LOT_ATTR18")?.LOT_ATTR_VALUE) ? detailLot.LOT_ATTR18 : templateDetails.FirstOrDefault(x => x.LOT_ATTR_FIELD == "LOT_ATTR18").LOT_ATTR_VALUE;
                    detailLot.LOT_ATTR19 = string.IsNullOrWhiteSpace(templateDetails.FirstOrDefault(x => x.LOT_ATTR_FIELD == "LOT_ATTR19")?.LOT_ATTR_VALUE) ? detailLot.LOT_ATTR19 : templateDetails.FirstOrDefault(x => x.LOT_ATTR_FIELD == "LOT_ATTR19").LOT_ATTR_VALUE;
                    detailLot.LOT_ATTR20 = string.IsNullOrWhiteSpace(templateDetails.FirstOrDefault(x => x.LOT_ATTR_FIELD == "LOT_ATTR20")?.LOT_ATTR_VALUE) ? detailLot.LOT_ATTR20 : templateDetails.FirstOrDefault(x => x.LOT_ATTR_FIELD == "LOT_ATTR20").LOT_ATTR_VALUE;
                    detailLot.LOT_ATTR21 = string.IsNullOrWhiteSpace(templateDetails.FirstOrDefault(x => x.LOT_ATTR_FIELD == "LOT_ATTR21")?.LOT_ATTR_VALUE) ? detailLot.LOT_ATTR21 : templateDetails.FirstOrDefault(x => x.LOT_ATTR_FIELD == "LOT_ATTR21").LOT_ATTR_VALUE;
                    detailLot.LOT_ATTR22 = string.IsNullOrWhiteSpace(templateDetails.FirstOrDefault(x => x.LOT_ATTR_FIELD == "LOT_ATTR22")?.LOT_ATTR_VALUE) ? detailLot.LOT_ATTR22 : templateDetails.FirstOrDefault(x => x.LOT_ATTR_FIELD == "LOT_ATTR22").LOT_ATTR_VALUE;
                    detailLot.LOT_ATTR23 = string.IsNullOrWhiteSpace(templateDetails.FirstOrDefault(x => x.LOT_ATTR_FIELD == "LOT_ATTR23")?.LOT_ATTR_VALUE) ? detailLot.LOT_ATTR23 : templateDetails.FirstOrDefault(x => x.LOT_ATTR_FIELD == "LOT_ATTR23").LOT_ATTR_VALUE;
                    detailLot.LOT_ATTR24 = string.IsNullOrWhiteSpace(templateDetails.FirstOrDefault(x => x.LOT_ATTR_FIELD == "LOT_ATTR24")?.LOT_ATTR_VALUE) ? detailLot.LOT_ATTR24 : templateDetails.FirstOrDefault(x => x.LOT_ATTR_FIELD == "LOT_ATTR24").LOT_ATTR_VALUE;
                    detailLot.LOT_ATTR25 = string.IsNullOrWhiteSpace(templateDetails.FirstOrDefault(x => x.LOT_ATTR_FIELD == "LOT_ATTR25")?.LOT_ATTR_VALUE) ? detailLot.LOT_ATTR25 : templateDetails.FirstOrDefault(x => x.LOT_ATTR_FIELD == "LOT_ATTR25").LOT_ATTR_VALUE;
                    // LOT_ATTR26 and LOT_ATTR27 are written through the ToDateTime extension, so
                    // the template text must be something that conversion accepts. A conversion
                    // that throws lands in the catch below and aborts the whole batch.
                    detailLot.LOT_ATTR26 = string.IsNullOrWhiteSpace(templateDetails.FirstOrDefault(x => x.LOT_ATTR_FIELD == "LOT_ATTR26")?.LOT_ATTR_VALUE) ? detailLot.LOT_ATTR26 : templateDetails.FirstOrDefault(x => x.LOT_ATTR_FIELD == "LOT_ATTR26").LOT_ATTR_VALUE.ToDateTime();
                    detailLot.LOT_ATTR27 = string.IsNullOrWhiteSpace(templateDetails.FirstOrDefault(x => x.LOT_ATTR_FIELD == "LOT_ATTR27")?.LOT_ATTR_VALUE) ? detailLot.LOT_ATTR27 : templateDetails.FirstOrDefault(x => x.LOT_ATTR_FIELD == "LOT_ATTR27").LOT_ATTR_VALUE.ToDateTime();
                    // LOT_ATTR28 to LOT_ATTR30 go through ToDecimal in the same way, so a
                    // non-numeric template value for these fields depends on that extension's
                    // handling.
                    detailLot.LOT_ATTR28 = string.IsNullOrWhiteSpace(templateDetails.FirstOrDefault(x => x.LOT_ATTR_FIELD == "LOT_ATTR28")?.LOT_ATTR_VALUE) ? detailLot.LOT_ATTR28 : templateDetails.FirstOrDefault(x => x.LOT_ATTR_FIELD == "LOT_ATTR28").LOT_ATTR_VALUE.ToDecimal();
                    detailLot.LOT_ATTR29 = string.IsNullOrWhiteSpace(templateDetails.FirstOrDefault(x => x.LOT_ATTR_FIELD == "LOT_ATTR29")?.LOT_ATTR_VALUE) ? detailLot.LOT_ATTR29 : templateDetails.FirstOrDefault(x => x.LOT_ATTR_FIELD == "LOT_ATTR29").LOT_ATTR_VALUE.ToDecimal();
                    detailLot.LOT_ATTR30 = string.IsNullOrWhiteSpace(templateDetails.FirstOrDefault(x => x.LOT_ATTR_FIELD == "LOT_ATTR30")?.LOT_ATTR_VALUE) ? detailLot.LOT_ATTR30 : templateDetails.FirstOrDefault(x => x.LOT_ATTR_FIELD == "LOT_ATTR30").LOT_ATTR_VALUE.ToDecimal();
                    // Besides the numbered attributes, only FACTORY_CODE and STORAGE_LOCATION can
                    // be set from the template. Any other LOT_ATTR_FIELD name in the template is
                    // ignored.
                    detailLot.FACTORY_CODE = string.IsNullOrWhiteSpace(templateDetails.FirstOrDefault(x => x.LOT_ATTR_FIELD == "FACTORY_CODE")?.LOT_ATTR_VALUE) ? detailLot.FACTORY_CODE : templateDetails.FirstOrDefault(x => x.LOT_ATTR_FIELD == "FACTORY_CODE").LOT_ATTR_VALUE;
                    detailLot.STORAGE_LOCATION = string.IsNullOrWhiteSpace(templateDetails.FirstOrDefault(x => x.LOT_ATTR_FIELD == "STORAGE_LOCATION")?.LOT_ATTR_VALUE) ? detailLot.STORAGE_LOCATION : templateDetails.FirstOrDefault(x => x.LOT_ATTR_FIELD == "STORAGE_LOCATION").LOT_ATTR_VALUE;
                    // Each row is handed to the repository after all of its fields are assigned,
                    // so a conversion error on one field stops the loop before that row reaches
                    // Update.
                    detailLotRepository.Update(detailLot);
                }
                // Commit is called only once, after every row has been passed to Update, and never
                // runs if the loop throws.
                unitOfWork.Commit(true);
            }
            catch (Exception)
            {
                // Any exception from the loop or the commit is replaced by this generic message.
                // The original exception is not passed on as an inner exception, so callers cannot
                // tell which row or field failed.
                throw new BusinessException(C.R("批量修改批次属性出错"));
            }
        }
    }
}
