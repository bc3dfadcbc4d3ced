/*
 * Declares a generator that returns a timestamp as a string.
 */
namespace SCM.WMS7.Service.ThreeCarrierInterface.TS
{
    public interface ITSGenerator
    {
        string Generate();
    }
}
