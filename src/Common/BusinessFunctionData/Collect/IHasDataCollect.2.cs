/*
 * Lets a type be handed an IBusinessFunctionDataCollectFactory through a setter.
 */
namespace SCM.WMS7.Service.Common.BusinessFunctionData.Collect
{
    public interface IHasDataCollect
    {
        void SetDataCollectFactory(IBusinessFunctionDataCollectFactory dataCollectFactory);
    }
}
