/*
 * Narrows the copy target to one owner_type_setting row for the operation and receipt flow
 * settings. The base's string overload looks that row up by GUID. It then hands the row to a typed
 * overload that subclasses implement.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.OwnerFlowSetting
{
    /// <summary>
    /// 貨主流程設定
    /// </summary>
    public abstract partial class OwnerFlowOrderTypeSetting<T, TList, TFilter, TUDF, TDTO, TListDTO, TFilterDTO, TUDFDTO> :
        OwnerFlowSetting<T, TList, TFilter, TUDF, TDTO, TListDTO, TFilterDTO, TUDFDTO> 
        where T : class, new()
        where TList : class, new()
        where TFilter : class, new()
        where TUDF : class, new()
    {
        private CrudRepository<owner_type_setting> typeCrud;

        protected OwnerFlowOrderTypeSetting(IWmsWorkContext unity, string fromGuid) : base(unity, fromGuid)
        {
            typeCrud = unity.Resolve<CrudRepository<owner_type_setting>>();
        }

        protected abstract void SetToOtherType(T newSetting, string guid, owner_type_setting owner_type_setting);

        protected override void SetToOtherType(T newSetting, string guid, string businessSysGuid, string typeSysGuid)
        {
            // Only typeSysGuid is used and businessSysGuid is ignored. Whatever Get returns is
            // passed straight to the typed overload.
            SetToOtherType(newSetting, guid, typeCrud.Get(n => n.GUID == typeSysGuid));
        }
    }
}
