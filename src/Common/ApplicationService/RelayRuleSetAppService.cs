/*
 * Implements IAppService directly instead of deriving from AppServiceBase. The constructor stores
 * the work context and both unit-of-work objects, and the class exposes only the two unit-of-work
 * objects, through read-only properties. The work context stays private and nothing in the class
 * reads it.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using Quantum.Framework;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.DataFilter;
using SCM.WMS7.Service.Common.Processor.DataFilter.Nodes;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.Processor.PutawayRuleProcess;
using SCM.WMS7.Service.Common.PutawayLoc;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Layer;
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using Quantum.FrameWorkCore.EFEx;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Panda.DynamicWebApi.Attributes;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Query.Order;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.Dapper;
using Dapper;
using Newtonsoft.Json;
using SCM.WMS7.Service.Common.Processor.ReceiptOrderProcess;
using SCM.WMS7.Service.Common.Processor.GenerateReceiptDetailProcess;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.GenerateReceiptDetailProcess;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Inbound;
using System.Collections.Concurrent;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public class RelayRuleSetAppService : IAppService
    {
        /// <summary>
        /// Set only in the constructor; no property or method in the class exposes it.
        /// </summary>
        private IWmsWorkContext unity;
        private UnitOfWork<scmwmsContext> unitOfWork;
        private UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;
        public RelayRuleSetAppService(
            IWmsWorkContext unity,
            UnitOfWork<scmwmsContext> unitOfWork,
            UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap
            )
        {
            // All three fields are assigned as given, with no null checks, so a null argument
            // surfaces only when a caller uses the property.
            this.unity = unity;
            this.unitOfWork = unitOfWork;
            this.unitOfWorkWrap = unitOfWorkWrap;
        }

        /// <summary>
        /// 执行对象
        /// </summary>
        public UnitOfWork<scmwmsContext> UnitOfWork
        {
            // Returns the instance passed to the constructor; there is no setter, so it stays the
            // same for the life of the service.
            get { return unitOfWork; }
        }

        /// <summary>
        /// 工作包装对象
        /// </summary>
        public UnitOfWorkWrap<scmwmsContext> UnitOfWorkWrap
        {
            // Same rule as UnitOfWork: it returns the constructor argument and cannot be replaced
            // afterwards.
            get { return unitOfWorkWrap; }
        }
    }
}
