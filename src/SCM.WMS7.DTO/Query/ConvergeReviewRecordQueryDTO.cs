using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The converge_review_record row as the UI edits and lists it (registered against converge_review_record with AddModelDto in RegisterOraModel).
    /// </summary>
    public class ConvergeReviewRecordQueryDTO
    {
        public string GUID { get; set; }
        public DateTime? RECORD_DATE { get; set; }
    }
}
