/*
 * Produces an int rate from a parameterless call.
 */
namespace SCM.WMS7.Service.Common.SampledStrategy
{
    public interface ISampledRateGenerate
    {
        int GetRate();
    }
}
