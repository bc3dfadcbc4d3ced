using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The v_sampling_container_detail row as the UI edits and lists it (registered against v_sampling_container_detail with AddModelDto in RegisterOraModel).
    /// </summary>
    public class VSamplingContainerDetailQueryDTO
    {
        public string CASE_ID { get; set; }
        public decimal LINE_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string SAMPLING_CONTAINER_ID { get; set; }
        public string SAMPLING_RESULT { get; set; }
        public decimal SAMPLING_SKU_QTY { get; set; }
        public decimal SCONTAINER_QTY { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
    }
}
