/*
 * Copies an owner receipt flow setting and its list, filter and UDF rows to the receipt type of an
 * owner_type_setting row. The base classes find the source rows by ORPS_GUID, look up the type
 * row, and call SetToOtherType to stamp the new header. They then call SetGuid to tie each copied
 * child row to that header.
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
    public class RPOwnerFlowSetting : OwnerFlowOrderTypeSetting<owner_rp_setting, owner_rp_setting_list, owner_rp_setting_filter,
        owner_rp_setting_udf, OwnerRPSettingEditDTO, OwnerRPSettingListEditDTO, OwnerRPSettingFilterEditDTO, OwnerRPSettingUdfEditDTO>
    {
        public RPOwnerFlowSetting(IWmsWorkContext unity, string fromGuid) : base(unity, fromGuid)
        {
            
        }

        protected override string GetGuidFieldName()
        {
            // The base filters all four row types on this property, and calls this from its
            // constructor.
            return nameof(owner_rp_setting.ORPS_GUID);
        }

        protected override void SetGuid(owner_rp_setting newSetting, owner_rp_setting_list newList,
            owner_rp_setting_filter newFilter, owner_rp_setting_udf newUDF)
        {
            // List and UDF rows get fresh GUIDs; filter rows only take the new ORPS_GUID. Creation
            // fields are cleared for the fill step that follows.
            if (newList != null)
            {
                newList.GUID = GenerateNewGuid();
                newList.ORPS_GUID = newSetting.ORPS_GUID;
                newList.CREATED_BY = null;
                newList.CREATED_DATE = null;
            }

            if (newFilter != null)
            {
                newFilter.ORPS_GUID = newSetting.ORPS_GUID;
                newFilter.CREATED_BY = null;
                newFilter.CREATED_DATE = null;
            }

            if (newUDF != null)
            {
                newUDF.GUID = GenerateNewGuid();
                newUDF.ORPS_GUID = newSetting.ORPS_GUID;
                newUDF.CREATED_BY = null;
                newUDF.CREATED_DATE = null;
            }
        }

        protected override void SetToOtherType(owner_rp_setting newSetting, string guid, owner_type_setting owner_type_setting)
        {
            // The owner order type code and description land in the receipt type fields. guid is
            // the key SetGuid copies to the children.
            newSetting.ORPS_GUID = guid;
            newSetting.RECEIPT_TYPE_SC = owner_type_setting.OWNER_ORDER_TYPE_SC;
            newSetting.RECEIPT_TYPE_DESCR = owner_type_setting.OWNER_ORDER_TYPE_DESCR;
            newSetting.CREATED_BY = null;
            newSetting.CREATED_DATE = null;
        }
    }
}
