/*
 * Processor that also reports whether the next flow step runs automatically.
 */
using SCM.WMS7.Common.Tools;

namespace SCM.WMS7.Service.Common.Processor
{
    public interface IFlowProcessor:IProcessor
    {
        bool IsAutoExceuteNext { get; }
    }
}
