/*
 * Lets a component receive the factory through which it records function step data.
 */
namespace SCM.WMS7.Service.Common.BusinessFunctionData.Collect
{
    public interface IHasDataCollect
    {
        void SetDataCollectFactory(IBusinessFunctionDataCollectFactory dataCollectFactory);
    }
}
