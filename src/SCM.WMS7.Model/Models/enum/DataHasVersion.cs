using System;

namespace SCM.WMS7.Model.Models.@enum
{
    /// <summary>
    /// A cached value with the time it was stamped at (<see cref="Version"/>), so that a reader can tell
    /// whether it is older than the last refresh.
    /// </summary>
    public class DataHasVersion<T> : IHasTimeSpan
    {
        public T Data { get; set; }

        public DateTime Version { get; set; }
    }
}
