using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    /// <summary>The outcome of validating a DTO: valid when no field failed; one entry per failing field.</summary>
    public class ValidatorResult
    {
        public bool IsValid { get; set; }
        public List<FieldValidator> Validators { get; set; } = new List<FieldValidator>();
    }
}
