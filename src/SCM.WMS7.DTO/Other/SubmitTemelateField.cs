/*
 * Names a field, its id and template type as three strings.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class SubmitTemelateField
    {
        public string FIELD { get; set; }
        public string ID { get; set; }
        public string TEMPLATE_TYPE { get; set; }
    }
}
