using System;

namespace SCM.WMS7.DTO.Other.WorkBench.QueryDTO
{
    /// <summary>
    /// Marks an RF operation whose calls are written to the track commit log: the business type, the
    /// action, whether the default log entry is skipped, and the argument that carries the waybill no.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
    public class RfTrackCommitLogAttribute : Attribute
    {
        public string BussnessType { get; set; }

        public ActionType ActionType { get; set; }

        public bool DisableDefaultTrackCommitLog { get; set; }

        public string WaybillNoProperty { get; set; }
    }
}
