/*
 * Chooses the consumables generator for a business module. Consumable_Shipping resolves
 * IConsumablesGenerate from the work context; any other module throws a BusinessException that
 * names the module.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Consumables.ConsumablesGenerate
{
    /// <summary>
    /// Gives the consumables generator of a business module.
    /// </summary>
    public class ConsumablesGenerateFactory : IConsumablesGenerateFactory
    {
        IWmsWorkContext context;

        public ConsumablesGenerateFactory(IWmsWorkContext context)
        {
            this.context = context;
        }

        public IConsumablesGenerate Create(ConsumableModule module)
        {
            switch (module)
            {
                case ConsumableModule.Consumable_Shipping:
                    // Which ConsumablesGenerate subclass is returned depends on what the context
                    // has registered for IConsumablesGenerate.
                    return context.Resolve<IConsumablesGenerate>();
                default:
                    throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("耗材模块[{0}]没有生成器"), module));
            }
        }
    }
}
