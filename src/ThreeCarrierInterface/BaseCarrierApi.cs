/*
 * Holds a multi-platform settings object that derived carrier classes can read once a caller
 * supplies it through SetMultiPlatform.
 */
using SCM.WMS7.DTO.Edit;

namespace SCM.WMS7.Service.ThreeCarrierInterface
{
    public abstract class BaseCarrierApi
    {
        protected MultiPlatformEditDTO _multiPlatform;

        protected BaseCarrierApi()
        {
        }

        public void SetMultiPlatform(MultiPlatformEditDTO multiPlatform)
        {
            _multiPlatform = multiPlatform;
        }
    }
}
