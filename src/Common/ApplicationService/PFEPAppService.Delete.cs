/*
 * Deletes PFEP data for a list of SKU gids. Each gid has its PFEPService record, its vendor
 * records and its production line records removed, then is committed on its own.
 */
using Quantum.Framework;
using Quantum.Framework.CacheProvider;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.SkuManage.PFEP;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public class PFEPAppService : AppServiceBase
    {
        public PFEPAppService(Quantum.Framework.IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork,
            UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
        }

        /// <summary>
        /// 可能部分删除
        /// </summary>
        public List<SyncResult> DeleteAsPossible(List<string> skuGids)
        {
            var result = new List<SyncResult>();
            var rePlenishService = Unity.Resolve<PFEPService>();
            var vendorService = Unity.Resolve<PFEPVendorService>();
            var productionLineService = Unity.Resolve<PFEPProductionLineService>();
            // Every gid gets one result entry. It is Y after its deletes commit, or N with the
            // exception message after the failure is logged. The loop then moves to the next gid,
            // so earlier commits stand.
            foreach (var item in skuGids)
            {
                try
                {
                    // ProhibitCommit comes before the three nested deletes, and this method's
                    // Commit follows them, so all of one gid's deletes share a single commit.
                    UnitOfWorkWrap.ProhibitCommit();
                    rePlenishService.Delete(item);
                    vendorService.DeleteBySkuGid(item);
                    productionLineService.DeleteBySkuGid(item);
                    this.Commit();
                    result.Add(new SyncResult
                    {
                        IS_OK = "Y",
                        DATA_ID = item
                    });
                }
                catch (Exception e)
                {
                    LogExExt.LogFullException("PFEPAppService-Delete", e);
                    result.Add(new SyncResult
                    {
                        IS_OK = "N",
                        ERROR_MSG = e.Message,
                        DATA_ID = item
                    });
                }
            }

            return result;
        }
    }
}
