using Quantum.Framework;
using SCM.WMS7.Service.CustomsDeclaration.AlreLia.SerialNoReview;
namespace SCM.WMS7.DTO.Api.Request
{
    /// <summary>
    /// Gives the serial number review processor of an owner: the one registered under the owner id,
    /// else the default registration.
    /// </summary>
    public static class SerialNoReviewFactory
    {
        public static ISerialNoReviewProcessor CreateInstance(IWmsWorkContext unity, string ownerId, string skuId)
        {
            if (!string.IsNullOrEmpty(ownerId))
            {
                try
                {
                    return unity.Resolve<ISerialNoReviewProcessor>(ownerId);
                }
                catch (System.InvalidOperationException)
                {
                    // no processor registered for this owner: the default one reviews
                }
            }
            return unity.Resolve<ISerialNoReviewProcessor>();
        }
    }
}
