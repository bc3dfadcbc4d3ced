using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    /// <summary>A sampled line as the client confirms it (TBraritoService.SamplingConfirm's list): matched to a sampling_container_detail by owner, SKU and pack, its SAMPLING_DIFF_REASON goes onto the difference record (OriganizationTaskDiffList); neither mapped onto an entity nor filled from one.</summary>
    public class SamplingContainerDetailDto
    {
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        public decimal? PACK_QTY { get; set; }
        public string SKU_ID { get; set; }
        public string SAMPLING_DIFF_REASON { get; set; }
    }
}
