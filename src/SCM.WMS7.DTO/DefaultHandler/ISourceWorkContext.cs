using Quantum.Framework;

namespace SCM.WMS7.DTO.DefaultHandler
{
    /// <summary>
    /// Where a piece of work gets its warehouse work context from.
    /// </summary>
    public interface ISourceWorkContext
    {
        IWmsWorkContext Unity { get; }
    }
}
