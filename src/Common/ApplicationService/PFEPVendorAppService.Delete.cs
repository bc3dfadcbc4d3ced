/*
 * Deletes PFEP vendor records one id at a time, committing each separately and returning one
 * SyncResult per id.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.SkuManage.PFEP;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public class PFEPVendorAppService : AppServiceBase
    {
        public PFEPVendorAppService(Quantum.Framework.IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork,
            UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
        }

        /// <summary>
        /// 可能部分删除
        /// </summary>
        public List<SyncResult> DeleteAsPossible(List<string> ids)
        {
            var result = new List<SyncResult>();
            var rePlenishService = Unity.Resolve<PFEPVendorService>();
            // Failures do not stop the loop. The exception is logged, recorded as N with its
            // message and the id, and the next id is tried, so earlier deletes stay committed.
            foreach (var item in ids)
            {
                try
                {
                    // ProhibitCommit precedes the service delete, and this method's Commit then
                    // persists exactly one id's removal.
                    UnitOfWorkWrap.ProhibitCommit();
                    rePlenishService.Delete(item);
                    this.Commit();
                    result.Add(new SyncResult
                    {
                        IS_OK = "Y",
                        DATA_ID = item
                    });
                }
                catch (Exception e)
                {
                    LogExExt.LogFullException("PFEPVendorAppService-Delete", e);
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
