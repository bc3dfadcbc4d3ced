/*
 * Combines a replenishment-quantity deduction step and a move deletion step into one composite
 * command, registered in that order through the composite base's Add. Init passes one order id to
 * each registered command that implements IMutilOrderCommandProcessor.
 */
namespace SCM.WMS7.Service.Common.Processor.Replenishment
{
    using SCM.WMS7.Service.Common.Processor.Replenishment.DeleteAdditionProcessor;
    using System.Collections.Generic;

    public class ReplenishmentDeleteAdditionProcessor: CompositeCommandProcessor, IMutilOrderCommandProcessor
    {
        private List<IMutilOrderCommandProcessor> commands;
        
        public ReplenishmentDeleteAdditionProcessor(ReplenishmentDeductionRepQtyProcessor deductionRepQtyProcessor, MoveDeleteAdditionProcessor moveDeleteAdditionProcessor)
        {
            commands = new List<IMutilOrderCommandProcessor>();
            this.Add(deductionRepQtyProcessor);
            this.Add(moveDeleteAdditionProcessor);
        }

        /// <summary>
        /// Commands that do not implement IMutilOrderCommandProcessor are skipped rather than cast,
        /// so they receive no order id.
        /// </summary>
        public void Init(string orderId) 
        {
            foreach(var command in this.Commands)
            {
                if(command is IMutilOrderCommandProcessor)
                {
                    ((IMutilOrderCommandProcessor)command).Init(orderId);
                }
            }
        }
    }
}
