using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class WorkstationAssignmentRuleSortEditDTO
    {
        public decimal LINE_ID { get; set; }
    }
}
