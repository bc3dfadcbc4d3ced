/*
 * Carries one passage: a nullable decimal PASSAGE_ID, a name and a status string.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class PassageEditDTO
    {
        public decimal? PASSAGE_ID { get; set; }
        public string PASSAGE_NAME { get; set; }
        public string STATUS { get; set; }
    }
}
