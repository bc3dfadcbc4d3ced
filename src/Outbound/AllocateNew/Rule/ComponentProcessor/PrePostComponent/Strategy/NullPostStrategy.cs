/*
 * Post strategy whose Process does nothing; the factory picks it for the "null" code.
 */
namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.PrePostComponent.Strategy
{
    public class NullPostStrategy : IPostStrategy
    {
        public void Process()
        {
        }
    }
}
