/*
 * Gives data access for order_change_history records through RepositoryBaseExtend. Before an
 * insert, each entity has its record info reset and is auto-filled by the BaseService; updates are
 * only auto-filled.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.BaseClass.Service;

namespace SCM.WMS7.Service.Common.Repository.Imp
{ 
    public class OrderChangeHistoryRepository : RepositoryBaseExtend<order_change_history>, IOrderChangeHistoryRepository
    {
        public OrderChangeHistoryRepository(BaseService fillService, CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWork) : base(fillService, repo, unitOfWork)
        {
        }
    }
}
