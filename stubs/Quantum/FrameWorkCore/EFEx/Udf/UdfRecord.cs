// Stand-in for the maker's framework (Quantum.FrameWorkCore.EFEx.Udf), which can't be had: declared from its uses in src/.

namespace Quantum.FrameWorkCore.EFEx.Udf
{
    using global::SCM.Configration.DTO.Udf;

    /// <summary>One user-defined field value of a record (RecordID: the record's key text).</summary>
    public class UdfRecord
    {
        public string RecordID { get; set; }

        public string RecordValue { get; set; }

        public UdfRecordSetLine SetLine { get; set; }
    }
}
