/*
 * Copies an owner operation flow setting and its list, filter and UDF rows to the order type of an
 * owner_type_setting row. The base classes load the source rows by OOPS_GUID, look up the type
 * row, and call the two overrides here. SetToOtherType stamps the new header, and SetGuid ties
 * each copied child row to it.
 */
using Panda.DynamicWebApi;
using Quantum.Framework;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.OwnerFlowSetting
{
    /// <summary>
    /// 貨主流程設定
    /// </summary>
    public class OPOwnerFlowSetting : OwnerFlowOrderTypeSetting<
        owner_op_setting, owner_op_setting_list, owner_op_setting_filter, owner_op_setting_udf,
        OwnerOPSettingEditDTO, OwnerOPSettingListEditDTO, OwnerOPSettingFilterEditDTO, OwnerOPSettingUdfEditDTO>
    {
        public OPOwnerFlowSetting(IWmsWorkContext unity, string fromGuid) : base(unity, fromGuid)
        {
            
        }

        protected override string GetGuidFieldName()
        {
            // The base filters the header and all three child row types on this property, and it
            // calls this from its constructor.
            return nameof(owner_op_setting.OOPS_GUID);
        }

        protected override void SetGuid(owner_op_setting newSetting, owner_op_setting_list newList,
            owner_op_setting_filter newFilter, owner_op_setting_udf newUDF)
        {
            // Only list and UDF rows get a new GUID; filter rows just take the new OOPS_GUID.
            // Creation fields are cleared for the fill step the base runs next.
            if (newList != null)
            {
                newList.GUID = GenerateNewGuid();
                newList.OOPS_GUID = newSetting.OOPS_GUID;
                newList.CREATED_BY = null;
                newList.CREATED_DATE = null;
            }

            if (newFilter != null)
            {
                newFilter.OOPS_GUID = newSetting.OOPS_GUID;
                newFilter.CREATED_BY = null;
                newFilter.CREATED_DATE = null;
            }

            if (newUDF != null)
            {
                newUDF.GUID = GenerateNewGuid();
                newUDF.OOPS_GUID = newSetting.OOPS_GUID;
                newUDF.CREATED_BY = null;
                newUDF.CREATED_DATE = null;
            }
        }

        protected override void SetToOtherType(owner_op_setting newSetting, string guid, owner_type_setting owner_type_setting)
        {
            // guid becomes the key that SetGuid later copies onto every child row. The owner
            // type's code and description become this setting's order type.
            newSetting.OOPS_GUID = guid;
            newSetting.ORDER_TYPE_SC = owner_type_setting.OWNER_ORDER_TYPE_SC;
            newSetting.ORDER_TYPE_DESCR = owner_type_setting.OWNER_ORDER_TYPE_DESCR;
            newSetting.CREATED_BY = null;
            newSetting.CREATED_DATE = null;
        }
    }
}
