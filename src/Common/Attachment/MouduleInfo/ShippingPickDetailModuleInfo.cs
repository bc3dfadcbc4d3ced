/*
 * Expands pick ids into ModuleInfo entries. It creates one entry per row of v_shipping_pick_list
 * whose PICK_ID is among the source Ids, copying the module, related type and attach type from the
 * source and the identifiers from the row.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Api.Attachment;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Attachment.MouduleInfo
{
    public class ShippingPickDetailModuleInfo : MouduleInfo
    {
        private readonly IWmsWorkContext unity;
        private readonly CrudRepositoryBase repo;
        private readonly CacheSysSetting sysSetting;

        public ShippingPickDetailModuleInfo(IWmsWorkContext unity, CrudRepositoryBase repo)
            : base(unity, repo)
        {
            this.unity = unity;
            this.repo = repo;
        }

        /// <summary>
        /// PickDetail的info
        /// </summary>
        /// <param name="moduleSourceInfo">OperationId</param>
        /// <returns></returns>
        public override List<ModuleInfo> GetMouduleInfo(ModuleSourceInfo moduleSourceInfo)
        {
            var moduleInfos = new List<ModuleInfo>();

            // Filters with Ids.Contains, so duplicate ids do not duplicate rows, and an empty Ids
            // list gives an empty result.
            var pick = repo.GetByQuery<v_shipping_pick_list>(a => moduleSourceInfo.Ids.Contains(a.PICK_ID), true, false);
            foreach (var detail in pick)
            {
                // RelatedKey joins the warehouse gid and the pick id with a dot; for example,
                // warehouse "W1" and pick "P9" give "W1.P9". Id takes the shipping order id, which
                // becomes BUS_ORDER_ID and the fallback key for defaults. GUID takes the pick id.
                // CarrierId, CustomerId, ExternalId and RelatedId keep their defaults.
                var info = new ModuleInfo()
                {
                    RelatedKey = CommonMethod.GetWhGid(unity) + "." + detail.PICK_ID,
                    Relatedtype = moduleSourceInfo.Relatedtype,
                    Module = moduleSourceInfo.Module,
                    Id = detail.SHIPPING_ORDER_ID,
                    AttachType = moduleSourceInfo.AttachType,
                    OwnerId = detail.OWNER_ID,
                    VendorId = detail.VENDOR_ID,
                    GUID = detail.PICK_ID,
                    SkuId = detail.SKU_ID,
                    ExternalLot = detail.EXTERNAL_LOT
                };
                moduleInfos.Add(info);
            }
            return moduleInfos;
        }
    }
}
