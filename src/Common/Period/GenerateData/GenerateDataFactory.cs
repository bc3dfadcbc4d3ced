using Quantum.Framework;

namespace SCM.WMS7.Service.Common.Period.GenerateData
{
    /// <summary>
    /// Holds the work context for building generate-data objects per period type.
    /// </summary>
    public class GenerateDataFactory
    {
        IWmsWorkContext unity;

        public GenerateDataFactory(IWmsWorkContext unity)
        {
            this.unity = unity;
        }
    }
}
