/*
 * Finds and builds operation-limit processors by reflection, so a caller picks one by a DTO type
 * name. The factory keeps the work context, repository and owner cache from its constructor. It
 * passes those three, plus a new result whose Results list is empty, to each processor it creates.
 * Each processor therefore needs a constructor that takes those four arguments in that order.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.DTO;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;

namespace SCM.WMS7.Service.Common.OperationCheckRule
{
    public class OperationRuleProcessorFactory
    {
        Quantum.Framework.IWmsWorkContext unity;
        CrudRepositoryBase repo;
        CacheOwnerInfo cacheOwnerInfo;
        public OperationRuleProcessorFactory(Quantum.Framework.IWmsWorkContext unity, CrudRepositoryBase repo, CacheOwnerInfo cacheOwnerInfo)
        {
            this.unity = unity;
            this.repo = repo;
            this.cacheOwnerInfo = cacheOwnerInfo;
        }

        /// <summary>
        /// The processor named {dtoTypeName}OperationLimitProcessor in this namespace (for example
        /// ShippingOrderDTO gives ShippingOrderDTOOperationLimitProcessor), made with this factory's
        /// services and an empty result; null when there is none.
        /// </summary>
        public IOperationLimitProcessor CreateInstance(string dtoTypeName)
        {
            // Passing false and true means a missing type gives null instead of an exception, and
            // letter case is ignored, so "receiptdto" still finds
            // ReceiptDTOOperationLimitProcessor; only this assembly is searched.
            var type = typeof(OperationRuleProcessorFactory).Assembly.GetType($"{typeof(OperationRuleProcessorFactory).Namespace}.{dtoTypeName}OperationLimitProcessor", false, true);
            // A class that matches the name but does not implement IOperationLimitProcessor counts
            // as no processor.
            if (type == null || !typeof(IOperationLimitProcessor).IsAssignableFrom(type))
            {
                return null;
            }
            // Activator.CreateInstance matches a constructor by the argument types; a processor
            // without such a constructor throws MissingMethodException here.
            return (IOperationLimitProcessor)System.Activator.CreateInstance(type, unity, repo, cacheOwnerInfo, new SCM.WMS7.DTO.Other.OpertaionLimitResult { Results = new List<SCM.WMS7.DTO.Other.SyncResult>() });
        }
    }
}
