// Stand-in for the maker's framework (Quantum.FrameWorkCore), which can't be had: declared from its uses in src/.
// The RunAsync that src/ calls is its own SCM.WMS7.Service.TaskContextExtensions (first commit), found first
// from the SCM.WMS7.Service namespaces; nothing here is called.
namespace Quantum.FrameWorkCore
{
    public static class TaskContextExtensions
    {
    }
}
