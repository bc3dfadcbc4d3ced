/*
 * Declares CreateWaveProcessor, a static class that has no members.
 */
namespace SCM.WMS7.Service.Common.Processor.Outbound
{
    public static class CreateWaveProcessor
    {
    }
}
