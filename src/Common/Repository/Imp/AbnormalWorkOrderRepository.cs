/*
 * Gives data access for abnormal_work_order records. It adds nothing of its own: reads, writes and
 * deletes all come from RepositoryBase, which receives the repository and unit of work.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;

namespace SCM.WMS7.Service.Common.Repository.Imp
{
    public class AbnormalWorkOrderRepository : RepositoryBase<abnormal_work_order>, IAbnormalWorkOrderRepository
    {
        public AbnormalWorkOrderRepository(CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWork) : base(repo, unitOfWork)
        {
        }
    }
}
