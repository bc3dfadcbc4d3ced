using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class ValidatorResult
    {
        public bool IsValid { get; set; }
        public string Validators { get; set; }
    }
}
