/*
 * Holds the dependencies shared by customized putaway location functions. The constructor keeps
 * the given work context and resolves a repository and a unit of work from it, and subclasses
 * reach all three through protected members.
 */
using Quantum.Applications;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.QueryWhere;
using Quantum.FrameWorkCore.Utility;
using SCM.WMS7.DTO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ReceivingLoc;
using SCM.WMS7.Service.WarehouseML.OrganizeML;
using SCM.WMS7.Service.Common.ReceivingLoc.CustomizedFunction;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

namespace SCM.WMS7.Service.Common.PutawayLoc.CustomizedFunction
{
    /// <summary>
    /// 库位推荐重载基类
    /// </summary>
    public abstract class CustomizedBase
    {

        #region 私有变量
        /// <summary>
        /// 查询库存通用仓储
        /// </summary>
        protected CrudRepositoryBase _repo;

        protected UnitOfWork<scmwmsContext> _unitOfWork;
        #endregion

        protected CustomizedBase(IWmsWorkContext unity)
        {
            _unity = unity;
            // Both dependencies are resolved from the context passed in, so that context must be
            // able to supply them whenever a subclass is constructed.
            _repo = unity.Resolve<CrudRepositoryBase>();
            _unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
        }

        #region 属性

        /// <summary>
        /// 系统上下文
        /// </summary>
        protected IWmsWorkContext _unity { get; set; }
        #endregion
    }
}
