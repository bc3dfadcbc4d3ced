/*
 * Stores the work context and the two unit-of-work objects handed to its constructor. It exposes
 * both units of work through read-only properties and defines no operations of its own.
 */
using AutoMapper;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Base;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Models;
using SCM.WMS7.DTO.Options;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Auto.AutoMapper;
using SCM.WMS7.Service.Common;
using PropertyExpression.PropertyRelated;
using SCM.WMS7.Service.Lib.Utilities;
using SCM.WMS7.Service.Var;

using SCM.WMS7.Service.Common.DTO;
using SCM.WMS7.Service.Common.EFEx;
using Autofac;
using Quantum.Framework.Infrastructure;
using SCM.Contract.WMS7.CommonMethod;
using SCM.WMS7.Service.Common.BusinessApiCommon;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public class ReceipDetailHistorytSignAppService : IAppService
    {
        #region 依赖注入
        /// <summary>
        /// 上下文信息
        /// </summary>
        private Quantum.Framework.IWmsWorkContext unity;

        /// <summary>
        /// 工作单元
        /// </summary>
        private UnitOfWork<scmwmsContext> unitOfWork;

        /// <summary>
        /// 调用工作单元'增强版本'
        /// </summary>
        private UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;

        /// <summary>
        /// All three arguments are stored as given, with no null check, so a null only shows up
        /// when a caller uses the stored value.
        /// </summary>
        public ReceipDetailHistorytSignAppService
        (
            Quantum.Framework.IWmsWorkContext unity,
            UnitOfWork<scmwmsContext> unitOfWork, 
            UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap
        )
        {
            // UnitOfWork and UnitOfWorkWrap return these fields directly, so callers get the same
            // instances the constructor received.
            this.unity = unity;
            this.unitOfWork = unitOfWork;
            this.unitOfWorkWrap = unitOfWorkWrap;
        }
        #endregion

        /// <summary>
        /// 调用工作单元
        /// </summary>
        public UnitOfWork<scmwmsContext> UnitOfWork => unitOfWork;


        /// <summary>
        /// 调用工作单元'增强版本'
        /// </summary>
        public UnitOfWorkWrap<scmwmsContext> UnitOfWorkWrap => unitOfWorkWrap;
    }
}
