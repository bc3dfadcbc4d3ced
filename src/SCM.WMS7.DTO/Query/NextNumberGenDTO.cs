using SCM.WMS7.DTO.Query;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class NextNumberGenDTO
    {
        public string KEY_NAME { get; set; }
        // The format columns of next_number_gen that SaveNextNumberGen maps the DTO onto.
        public string ALPHA_PREFIX { get; set; }
        public string LEADING_ZEROS { get; set; }
        public decimal TOTAL_LENGTH { get; set; }
    }
}
