using System;
using Quantum.Framework;

namespace SCM.WMS7.DTO.DefaultHandler
{
    /// <summary>
    /// The work context of a background thread: a context cloned from the request's one, which
    /// stays valid after the request has ended.
    /// </summary>
    public class BackgroudThreadContext : ISourceWorkContext
    {
        public BackgroudThreadContext(IWmsWorkContext unity)
        {
            Unity = unity ?? throw new ArgumentNullException(nameof(unity));
        }

        public IWmsWorkContext Unity { get; }
    }
}
