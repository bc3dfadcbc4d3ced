using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The passage row as the UI edits and lists it (registered against passage with AddModelDto in RegisterOraModel).
    /// </summary>
    public class PassageQueryDTO
    {
        public decimal PASSAGE_ID { get; set; }
        public string PUTAWAY_PORT_LOC { get; set; }
        public string PUTDOWN_PORT_LOC { get; set; }
        public string STATUS { get; set; }
        public decimal? PUTAWAY_BUFFER_QTY { get; set; }
    }
}
