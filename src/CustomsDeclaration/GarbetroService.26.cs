/*
 * Builds the query condition that selects inventory count detail rows matching one inventory
 * record. It starts from the count and detail type held on the service, then narrows by each
 * populated or tracked attribute of the InventoryDTO. The count rule details decide which
 * attributes are always included: a field whose rule row has FIELD_ID equal to the DTO member name
 * and IS_FST_COUNT_TRACKING of "Y" is added even when the DTO holds no value for it. Conditions
 * are added to one DefaultLambdaExpression through Append, or through Contains for LOT_ATTR01 to
 * LOT_ATTR25, and that object is returned for the caller to query with.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Infrastructure.Exceptions;
using Quantum.FrameWorkCore.Infrastructure.ORM;
using SCM.Contract.WebWork;
using SCM.Contract.WebWork.IService;
using SCM.Contract.WMS7.IService.Work.CountWork;
using SCM.WMS7.DTO.Basic;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Repository.Interface;
using SCM.WMS7.Repository.Interface.CustomsDeclaration;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class GarbetroService : BaseService, IGarbetroService, IAppService
    {
        /// <summary>
        /// 构建盘点明细查询条件
        /// </summary>
        private DefaultLambdaExpression<inv_count_detail> BuildInvcountDetailLambdaFrom(
            List<inv_count_rule_detail> ruleDetailList, InventoryDTO invDto)
        {
            // The base predicate reads _invcountId and _invcountDetailType from the service
            // instance, so both must hold the intended count and detail type before the returned
            // condition is used. Every later condition narrows this one further.
            var lambda = new DefaultLambdaExpression<inv_count_detail>(n =>
                n.INVCOUNT_ID == _invcountId &&
                n.INVCOUNT_DETAIL_TYPE == _invcountDetailType);
            // Location, lot, SKU and owner are filtered only when the DTO has a non-empty value,
            // and the rule list is not consulted for them, so a null or empty value leaves the
            // field unconstrained. Each field is named by nameof on the DTO member, so the string
            // passed is the bare member name, for example "LOC". Renaming a DTO property changes
            // that name.
            if (!string.IsNullOrEmpty(invDto.LOC))
                lambda.Append(nameof(invDto.LOC), invDto.LOC);
            if (!string.IsNullOrEmpty(invDto.LOT))
                lambda.Append(nameof(invDto.LOT), invDto.LOT);
            if (!string.IsNullOrEmpty(invDto.SKU_ID))
                lambda.Append(nameof(invDto.SKU_ID), invDto.SKU_ID);
            if (!string.IsNullOrEmpty(invDto.OWNER_ID))
                lambda.Append(nameof(invDto.OWNER_ID), invDto.OWNER_ID);
            // From here on a field is added when the rules mark it as first-count tracked or when
            // the DTO has a value. For example, with a rule row of FIELD_ID "LPN_ID" and
            // IS_FST_COUNT_TRACKING "Y" and an empty LPN_ID on the DTO, the condition is still
            // appended with the empty or null value. The Where scan over ruleDetailList runs again
            // for every field, so a null list makes Where throw ArgumentNullException. With an
            // empty list, the DTO values alone decide.
            if (ruleDetailList.Where(q => q.FIELD_ID == nameof(invDto.LPN_ID) && q.IS_FST_COUNT_TRACKING == "Y")
                .Any() || !string.IsNullOrEmpty(invDto.LPN_ID))
                lambda.Append(nameof(invDto.LPN_ID), invDto.LPN_ID);
            // Case ID follows the same tracked-or-present rule as the LPN, so a tracked case is
            // matched even when the DTO carries none.
            if (ruleDetailList.Where(q => q.FIELD_ID == nameof(invDto.CASE_ID) && q.IS_FST_COUNT_TRACKING == "Y").Any() ||
                !string.IsNullOrEmpty(invDto.CASE_ID))
                lambda.Append(nameof(invDto.CASE_ID), invDto.CASE_ID);

            // External lot uses the same rule. IS_FST_COUNT_TRACKING is compared exactly with "Y",
            // so "y" or any other value does not count as tracked.
            if (ruleDetailList.Where(q => q.FIELD_ID == nameof(invDto.EXTERNAL_LOT) && q.IS_FST_COUNT_TRACKING == "Y")
                .Any() || !string.IsNullOrEmpty(invDto.EXTERNAL_LOT))
                lambda.Append(nameof(invDto.EXTERNAL_LOT), invDto.EXTERNAL_LOT);
            // A date counts as present only when it is neither null nor DateTime.MinValue. When
            // the field is tracked but the date is null, GetValueOrDefault yields
            // DateTime.MinValue, and its text goes through CommonMethod.FormatDateTime into the
            // condition. The text comes from the parameterless ToString, which follows the current
            // culture.
            if (ruleDetailList.Where(q => q.FIELD_ID == nameof(invDto.PRODUCE_DATE) && q.IS_FST_COUNT_TRACKING == "Y")
                .Any() || invDto.PRODUCE_DATE != null && invDto.PRODUCE_DATE != DateTime.MinValue)
                lambda.Append(nameof(invDto.PRODUCE_DATE), CommonMethod.FormatDateTime(invDto.PRODUCE_DATE.GetValueOrDefault().ToString()));
            // Expiry date is handled the same way as the production date, including the
            // DateTime.MinValue fallback when it is tracked but null.
            if (ruleDetailList.Where(q => q.FIELD_ID == nameof(invDto.EXPIRE_DATE) && q.IS_FST_COUNT_TRACKING == "Y")
                .Any() || invDto.EXPIRE_DATE != null && invDto.EXPIRE_DATE != DateTime.MinValue)
                lambda.Append(nameof(invDto.EXPIRE_DATE), CommonMethod.FormatDateTime(invDto.EXPIRE_DATE.GetValueOrDefault().ToString()));
            // Receipt ID uses the tracked-or-non-empty rule with a plain Append.
            if (ruleDetailList.Where(q => q.FIELD_ID == nameof(invDto.RECEIPT_ID) && q.IS_FST_COUNT_TRACKING == "Y").Any() ||
                !string.IsNullOrEmpty(invDto.RECEIPT_ID))
                lambda.Append(nameof(invDto.RECEIPT_ID), invDto.RECEIPT_ID);
            // The first twenty-five lot attributes go through Contains rather than Append, using
            // the same tracked-or-non-empty test. A tracked attribute therefore reaches Contains
            // even when its DTO value is null or empty.
            if (ruleDetailList.Where(q => q.FIELD_ID == nameof(invDto.LOT_ATTR01) && q.IS_FST_COUNT_TRACKING == "Y")
                .Any() || !string.IsNullOrEmpty(invDto.LOT_ATTR01)) lambda.Contains(nameof(invDto.LOT_ATTR01), invDto.LOT_ATTR01);
            if (ruleDetailList.Where(q => q.FIELD_ID == nameof(invDto.LOT_ATTR02) && q.IS_FST_COUNT_TRACKING == "Y")
               .Any() || !string.IsNullOrEmpty(invDto.LOT_ATTR02)) lambda.Contains(nameof(invDto.LOT_ATTR02), invDto.LOT_ATTR02);
            if (ruleDetailList.Where(q => q.FIELD_ID == nameof(invDto.LOT_ATTR03) && q.IS_FST_COUNT_TRACKING == "Y")
                .Any() || !string.IsNullOrEmpty(invDto.LOT_ATTR03)) lambda.Contains(nameof(invDto.LOT_ATTR03), invDto.LOT_ATTR03);
            if (ruleDetailList.Where(q => q.FIELD_ID == nameof(invDto.LOT_ATTR04) && q.IS_FST_COUNT_TRACKING == "Y")
                .Any() || !string.IsNullOrEmpty(invDto.LOT_ATTR04)) lambda.Contains(nameof(invDto.LOT_ATTR04), invDto.LOT_ATTR04);
            if (ruleDetailList.Where(q => q.FIELD_ID == nameof(invDto.LOT_ATTR05) && q.IS_FST_COUNT_TRACKING == "Y")
                .Any() || !string.IsNullOrEmpty(invDto.LOT_ATTR05)) lambda.Contains(nameof(invDto.LOT_ATTR05), invDto.LOT_ATTR05);
            if (ruleDetailList.Where(q => q.FIELD_ID == nameof(invDto.LOT_ATTR06) && q.IS_FST_COUNT_TRACKING == "Y")
                .Any() || !string.IsNullOrEmpty(invDto.LOT_ATTR06)) lambda.Contains(nameof(invDto.LOT_ATTR06), invDto.LOT_ATTR06);
            if (ruleDetailList.Where(q => q.FIELD_ID == nameof(invDto.LOT_ATTR07) && q.IS_FST_COUNT_TRACKING == "Y")
                .Any() || !string.IsNullOrEmpty(invDto.LOT_ATTR07)) lambda.Contains(nameof(invDto.LOT_ATTR07), invDto.LOT_ATTR07);
            if (ruleDetailList.Where(q => q.FIELD_ID == nameof(invDto.LOT_ATTR08) && q.IS_FST_COUNT_TRACKING == "Y")
                .Any() || !string.IsNullOrEmpty(invDto.LOT_ATTR08)) lambda.Contains(nameof(invDto.LOT_ATTR08), invDto.LOT_ATTR08);
            if (ruleDetailList.Where(q => q.FIELD_ID == nameof(invDto.LOT_ATTR09) && q.IS_FST_COUNT_TRACKING == "Y")
                .Any() || !string.IsNullOrEmpty(invDto.LOT_ATTR09)) lambda.Contains(nameof(invDto.LOT_ATTR09), invDto.LOT_ATTR09);
            if (ruleDetailList.Where(q => q.FIELD_ID == nameof(invDto.LOT_ATTR10) && q.IS_FST_COUNT_TRACKING == "Y")
                .Any() || !string.IsNullOrEmpty(invDto.LOT_ATTR10)) lambda.Contains(nameof(invDto.LOT_ATTR10), invDto.LOT_ATTR10);
            if (ruleDetailList.Where(q => q.FIELD_ID == nameof(invDto.LOT_ATTR11) && q.IS_FST_COUNT_TRACKING == "Y")
                .Any() || !string.IsNullOrEmpty(invDto.LOT_ATTR11)) lambda.Contains(nameof(invDto.LOT_ATTR11), invDto.LOT_ATTR11);
            if (ruleDetailList.Where(q => q.FIELD_ID == nameof(invDto.LOT_ATTR12) && q.IS_FST_COUNT_TRACKING == "Y")
                .Any() || !string.IsNullOrEmpty(invDto.LOT_ATTR12)) lambda.Contains(nameof(invDto.LOT_ATTR12), invDto.LOT_ATTR12);
            if (ruleDetailList.Where(q => q.FIELD_ID == nameof(invDto.LOT_ATTR13) && q.IS_FST_COUNT_TRACKING == "Y")
                .Any() || !string.IsNullOrEmpty(invDto.LOT_ATTR13)) lambda.Contains(nameof(invDto.LOT_ATTR13), invDto.LOT_ATTR13);
            if (ruleDetailList.Where(q => q.FIELD_ID == nameof(invDto.LOT_ATTR14) && q.IS_FST_COUNT_TRACKING == "Y")
                .Any() || !string.IsNullOrEmpty(invDto.LOT_ATTR14)) lambda.Contains(nameof(invDto.LOT_ATTR14), invDto.LOT_ATTR14);
            if (ruleDetailList.Where(q => q.FIELD_ID == nameof(invDto.LOT_ATTR15) && q.IS_FST_COUNT_TRACKING == "Y")
                .Any() || !string.IsNullOrEmpty(invDto.LOT_ATTR15)) lambda.Contains(nameof(invDto.LOT_ATTR15), invDto.LOT_ATTR15);
            if (ruleDetailList.Where(q => q.FIELD_ID == nameof(invDto.LOT_ATTR16) && q.IS_FST_COUNT_TRACKING == "Y")
                .Any() || !string.IsNullOrEmpty(invDto.LOT_ATTR16)) lambda.Contains(nameof(invDto.LOT_ATTR16), invDto.LOT_ATTR16);
            if (ruleDetailList.Where(q => q.FIELD_ID == nameof(invDto.LOT_ATTR17) && q.IS_FST_COUNT_TRACKING == "Y")
                .Any() || !string.IsNullOrEmpty(invDto.LOT_ATTR17)) lambda.Contains(nameof(invDto.LOT_ATTR17), invDto.LOT_ATTR17);
            if (ruleDetailList.Where(q => q.FIELD_ID == nameof(invDto.LOT_ATTR18) && q.IS_FST_COUNT_TRACKING == "Y")
                .Any() || !string.IsNullOrEmpty(invDto.LOT_ATTR18)) lambda.Contains(nameof(invDto.LOT_ATTR18), invDto.LOT_ATTR18);
            if (ruleDetailList.Where(q => q.FIELD_ID == nameof(invDto.LOT_ATTR19) && q.IS_FST_COUNT_TRACKING == "Y")
                .Any() || !string.IsNullOrEmpty(invDto.LOT_ATTR19)) lambda.Contains(nameof(invDto.LOT_ATTR19), invDto.LOT_ATTR19);
            if (ruleDetailList.Where(q => q.FIELD_ID == nameof(invDto.LOT_ATTR20) && q.IS_FST_COUNT_TRACKING == "Y")
                .Any() || !string.IsNullOrEmpty(invDto.LOT_ATTR20)) lambda.Contains(nameof(invDto.LOT_ATTR20), invDto.LOT_ATTR20);
            if (ruleDetailList.Where(q => q.FIELD_ID == nameof(invDto.LOT_ATTR21) && q.IS_FST_COUNT_TRACKING == "Y")
                .Any() || !string.IsNullOrEmpty(invDto.LOT_ATTR21)) lambda.Contains(nameof(invDto.LOT_ATTR21), invDto.LOT_ATTR21);
            if (ruleDetailList.Where(q => q.FIELD_ID == nameof(invDto.LOT_ATTR22) && q.IS_FST_COUNT_TRACKING == "Y")
                .Any() || !string.IsNullOrEmpty(invDto.LOT_ATTR22)) lambda.Contains(nameof(invDto.LOT_ATTR22), invDto.LOT_ATTR22);
            if (ruleDetailList.Where(q => q.FIELD_ID == nameof(invDto.LOT_ATTR23) && q.IS_FST_COUNT_TRACKING == "Y")
                .Any() || !string.IsNullOrEmpty(invDto.LOT_ATTR23)) lambda.Contains(nameof(invDto.LOT_ATTR23), invDto.LOT_ATTR23);
            if (ruleDetailList.Where(q => q.FIELD_ID == nameof(invDto.LOT_ATTR24) && q.IS_FST_COUNT_TRACKING == "Y")
                .Any() || !string.IsNullOrEmpty(invDto.LOT_ATTR24)) lambda.Contains(nameof(invDto.LOT_ATTR24), invDto.LOT_ATTR24);
            if (ruleDetailList.Where(q => q.FIELD_ID == nameof(invDto.LOT_ATTR25) && q.IS_FST_COUNT_TRACKING == "Y")
                .Any() || !string.IsNullOrEmpty(invDto.LOT_ATTR25)) lambda.Contains(nameof(invDto.LOT_ATTR25), invDto.LOT_ATTR25);
            // Lot attributes 26 to 30 switch back to Append, and their presence test is only a
            // null check with no empty-string check. Any value that is not null is appended.
            if (ruleDetailList.Where(q => q.FIELD_ID == nameof(invDto.LOT_ATTR26) && q.IS_FST_COUNT_TRACKING == "Y")
                .Any() || invDto.LOT_ATTR26 != null) lambda.Append(nameof(invDto.LOT_ATTR26), invDto.LOT_ATTR26);
            if (ruleDetailList.Where(q => q.FIELD_ID == nameof(invDto.LOT_ATTR27) && q.IS_FST_COUNT_TRACKING == "Y")
                .Any() || invDto.LOT_ATTR27 != null) lambda.Append(nameof(invDto.LOT_ATTR27), invDto.LOT_ATTR27);
            if (ruleDetailList.Where(q => q.FIELD_ID == nameof(invDto.LOT_ATTR28) && q.IS_FST_COUNT_TRACKING == "Y")
                .Any() || invDto.LOT_ATTR28 != null) lambda.Append(nameof(invDto.LOT_ATTR28), invDto.LOT_ATTR28);
            if (ruleDetailList.Where(q => q.FIELD_ID == nameof(invDto.LOT_ATTR29) && q.IS_FST_COUNT_TRACKING == "Y")
                .Any() || invDto.LOT_ATTR29 != null) lambda.Append(nameof(invDto.LOT_ATTR29), invDto.LOT_ATTR29);
            if (ruleDetailList.Where(q => q.FIELD_ID == nameof(invDto.LOT_ATTR30) && q.IS_FST_COUNT_TRACKING == "Y")
                .Any() || invDto.LOT_ATTR30 != null) lambda.Append(nameof(invDto.LOT_ATTR30), invDto.LOT_ATTR30);
            // Factory code and storage location return to the tracked-or-non-empty test with
            // Append.
            if (ruleDetailList.Where(q => q.FIELD_ID == nameof(invDto.FACTORY_CODE) && q.IS_FST_COUNT_TRACKING == "Y")
               .Any() || !string.IsNullOrEmpty(invDto.FACTORY_CODE))
                lambda.Append(nameof(invDto.FACTORY_CODE), invDto.FACTORY_CODE);
            if (ruleDetailList.Where(q => q.FIELD_ID == nameof(invDto.STORAGE_LOCATION) && q.IS_FST_COUNT_TRACKING == "Y")
                .Any() || !string.IsNullOrEmpty(invDto.STORAGE_LOCATION))
                lambda.Append(nameof(invDto.STORAGE_LOCATION), invDto.STORAGE_LOCATION);
            // The returned object carries every condition added above. Fields that are neither
            // tracked nor populated add nothing, so with no DTO values and no tracked rules the
            // condition is only the count and detail type match.
            return lambda;
        }
    }
}
