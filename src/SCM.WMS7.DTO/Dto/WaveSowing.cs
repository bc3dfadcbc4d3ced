/*
 * Pairs a case marking with a customer id, both strings.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Dto
{
    public class WaveSowing
    {
        public string CASE_MARKING { get; set; }
        public string CUSTOMER_ID { get; set; }
    }
}
