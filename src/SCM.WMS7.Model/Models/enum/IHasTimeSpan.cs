using System;

namespace SCM.WMS7.Model.Models.@enum
{
    /// <summary>
    /// A cached value that carries the time it was stamped at, to compare with the last refresh time.
    /// </summary>
    public interface IHasTimeSpan
    {
        DateTime Version { get; set; }
    }
}
