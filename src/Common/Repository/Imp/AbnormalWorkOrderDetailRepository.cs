/*
 * Gives data access for abnormal_work_order_detail records. It inherits every query and write
 * operation from RepositoryBase and passes the shared CRUD repository and unit of work straight to
 * the base constructor.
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
    public class AbnormalWorkOrderDetailRepository : RepositoryBase<abnormal_work_order_detail>, IAbnormalWorkOrderDetailRepository
    {
        public AbnormalWorkOrderDetailRepository(CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWork) : base(repo, unitOfWork)
        {
        }
    }
}
