/*
 * Gives data access for device_interactive_task records. It adds one query on top of the reads and
 * writes inherited from RepositoryBase.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Repository;
using SCM.WMS7.Service.Common.Repository.Imp;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Repository.Imp
{
    public class DeviceInteractiveTaskNewRepository : RepositoryBase<device_interactive_task>, IDeviceInteractiveTaskNewRepository
    {
        public DeviceInteractiveTaskNewRepository(CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWork) : base(repo, unitOfWork)
        {
        }

        public List<decimal> GetPassageIds(QueryModel search)
        {
            // The QueryModel filter and Distinct run in the database on the nullable PASSAGE
            // column. Only after the ToList are values mapped, so a null passage comes back as 0.
            return Repo.GetQueryableByQuery<device_interactive_task>().Where(search, "").Select(n => n.PASSAGE).Distinct().ToList().Select(n => n.GetValueOrDefault()).ToList();
        }
    }
}
