/*
 * Maps an assessment business type to its data-source repository, resolved from the work context.
 * Receipts, shipping orders, VAS orders, inventory counts and assembly orders each have a case.
 * Every other value, including any enum member added later, falls to the disassembly-order
 * repository, so a new business type needs its own case here or it is read from disassembly
 * orders.
 */
using Dapper;
using Quantum.FrameWorkCore.EFEx;
using Autofac;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.Framework;

namespace SCM.WMS7.Service.AnalysisOptimize.WhKPI.Analysis.DataSourceRepository
{
    public class DataSourceRepositoryFactory : IDataSourceRepositoryFactory
    {
        IWmsWorkContext context;
        public DataSourceRepositoryFactory(IWmsWorkContext context)
        {
            this.context = context;
        }

        /// <summary>
        /// One repository per assessed business (order kind).
        /// </summary>
        public IDataSourceRepository Create(SCM.WMS7.DTO.Enum.AssessmentBusinessType module)
        {
            switch (module)
            {
                case SCM.WMS7.DTO.Enum.AssessmentBusinessType.Receipt: return context.Resolve<ReceiptDataSourceRepository>();
                case SCM.WMS7.DTO.Enum.AssessmentBusinessType.ShippingOrder: return context.Resolve<ShippingOrderDataSourceRepository>();
                case SCM.WMS7.DTO.Enum.AssessmentBusinessType.VasOrder: return context.Resolve<VasOrderDataSourceRepository>();
                case SCM.WMS7.DTO.Enum.AssessmentBusinessType.InvCount: return context.Resolve<InvCountDataSourceRepository>();
                case SCM.WMS7.DTO.Enum.AssessmentBusinessType.AssemblyOrder: return context.Resolve<AssemblyOrderDataSourceRepository>();
                // Disassembly orders have no case of their own and are reached only through
                // default.
                default: return context.Resolve<DisassemblyOrderDataSourceRepository>();
            }
        }
    }
}
