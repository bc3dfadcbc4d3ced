/*
 * Keeps the IWmsWorkContext passed to the constructor in a private field for this factory.
 */
using Quantum.Framework;

namespace SCM.WMS7.Service.CustomsDeclaration.LF.LpnOffShelf
{
    public class GenerateServiceFactory : IGenerateServiceFactory
    {
        IWmsWorkContext context;

        public GenerateServiceFactory(IWmsWorkContext context)
        {
            this.context = context;
        }
    }
}
