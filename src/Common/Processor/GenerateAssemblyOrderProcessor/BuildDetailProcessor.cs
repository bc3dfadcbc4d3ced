/*
 * Declares BuildDetailProcessor, a static class that has no members.
 */
namespace SCM.WMS7.Service.Common.Processor.GenerateAssemblyOrderProcessor
{
    public static class BuildDetailProcessor
    {
    }
}
