/*
 * Execute is the only call, and it is keyed by a replenishment template id.
 */
namespace SCM.WMS7.Service.Inv
{
    public interface IOrderReplenishment
    {
        void Execute(string replenishmentTemplateId);
    }
}
