/*
 * Copies an owner inventory flow setting and its list, filter and UDF rows to a new business type
 * and order type. Both targets are given as system code rows. The base class loads the source rows
 * and drives the copy. This class names INV_PS_GUID as the key linking the rows, re-keys each
 * copied child row to the new header, and stamps the header from the two code rows.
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
    public class INVOwnerFlowSetting : OwnerFlowSetting<
        owner_inv_setting, owner_inv_setting_list, owner_inv_setting_filter, owner_inv_setting_udf,
        OwnerInvSettingEditDTO, OwnerInvSettingListEditDTO, OwnerInvSettingFilterEditDTO, OwnerInvSettingUdfEditDTO>
    {
        private Quantum.FrameWorkCore.EFEx.CrudRepository<sys_code_detail> sysCrud;

        public INVOwnerFlowSetting(IWmsWorkContext unity, string fromGuid) : base(unity, fromGuid)
        {
            sysCrud = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<sys_code_detail>>();
        }

        protected override string GetGuidFieldName()
        {
            // The base builds its lookup filter from this name for the header and all three child
            // row types, so each must have INV_PS_GUID. It runs during the base constructor,
            // before sysCrud is assigned.
            return nameof(owner_inv_setting.INV_PS_GUID);
        }

        protected override void SetGuid(owner_inv_setting newSetting, owner_inv_setting_list newList,
            owner_inv_setting_filter newFilter, owner_inv_setting_udf newUDF)
        {
            // List and UDF rows get fresh GUIDs, while filter rows only get the new parent key.
            // Creation fields are cleared because the base fills model data right after this call.
            if (newList != null)
            {
                newList.GUID = GenerateNewGuid();
                newList.INV_PS_GUID = newSetting.INV_PS_GUID;
                newList.CREATED_BY = null;
                newList.CREATED_DATE = null;
            }

            if (newFilter != null)
            {
                newFilter.INV_PS_GUID = newSetting.INV_PS_GUID;
                newFilter.CREATED_BY = null;
                newFilter.CREATED_DATE = null;
            }

            if (newUDF != null)
            {
                newUDF.GUID = GenerateNewGuid();
                newUDF.INV_PS_GUID = newSetting.INV_PS_GUID;
                newUDF.CREATED_BY = null;
                newUDF.CREATED_DATE = null;
            }
        }

        protected override void SetToOtherType(owner_inv_setting newSetting, string guid, string businessSysGuid, string typeSysGuid)
        {
            // Each argument is split on "|" and "^" with empty pieces dropped, and the pieces go
            // to GetByID as key values. For example, "a|^|b" yields "a" and "b".
            var orderType = sysCrud.GetByID(businessSysGuid.Split(new string[] { "|", "^", "|" }, System.StringSplitOptions.RemoveEmptyEntries));
            var invID = sysCrud.GetByID(typeSysGuid.Split(new string[] { "|", "^", "|" }, System.StringSplitOptions.RemoveEmptyEntries));

            newSetting.INV_PS_GUID = guid;
            // The business code row supplies BUSINESS_TYPE_SC. The type row supplies the order
            // type code and its SYS_CODE_DESCR_CH text.
            newSetting.BUSINESS_TYPE_SC = orderType.SYS_CODE;
            newSetting.ORDER_TYPE_SC = invID.SYS_CODE;
            newSetting.ORDER_TYPE_DESCR = invID.SYS_CODE_DESCR_CH;
            newSetting.CREATED_BY = null;
            newSetting.CREATED_DATE = null;
        }
    }
}
