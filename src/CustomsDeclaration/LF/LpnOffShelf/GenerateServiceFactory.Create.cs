/*
 * Maps an order-type string to a generation service resolved from the work context: "isAssemble"
 * gives LfAssemblyService, "isDisassembly" gives LfDisassemblyService and "isIncrement" gives
 * LfVasOrderService.
 */
using Quantum.Framework;
using System;

namespace SCM.WMS7.Service.CustomsDeclaration.LF.LpnOffShelf
{
    /// <summary>
    /// 生成计划-生成单据工厂
    /// </summary>
    public class GenerateServiceFactory : IGenerateServiceFactory
    {
        private IWmsWorkContext context;

        public GenerateServiceFactory(IWmsWorkContext context)
        {
            this.context = context;
        }

        public IGenerateService Create(string orderType)
        {
            switch (orderType)
            {
                case "isAssemble":
                    return context.Resolve<LfAssemblyService>();
                case "isDisassembly":
                    return context.Resolve<LfDisassemblyService>();
                case "isIncrement":
                    return context.Resolve<LfVasOrderService>();
                // Any other value, null included, throws ArgumentNullException and no service is
                // returned.
                default:
                    throw new ArgumentNullException("dataSource");
            }
        }
    }
}
