/*
 * Builds an IValidation through a parameterless Build call; the interface itself holds no state.
 */
using Quantum.Framework;

namespace SCM.WMS7.Service.Common.Processor.ValidationFactory
{
    public interface IValidationFactory
    {
        IValidation Build();
    }
}
