// Stand-in for the maker's framework (Quantum.FrameWorkCore.EFEx.Udf), which can't be had: declared from its uses in src/.

namespace Quantum.FrameWorkCore.EFEx.Udf
{
    using global::System.Collections.Generic;

    /// <summary>The user-defined fields of a record: a DTO carrying UDFs has a ListUdfRecords property.</summary>
    public class UdfRecordSet
    {
        public List<UdfRecord> ListUdfRecords { get; set; } = new List<UdfRecord>();
    }
}
