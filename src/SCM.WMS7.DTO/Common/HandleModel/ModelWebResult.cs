/*
 * Holds one nullable decimal OperationResult, which stays null until something sets it.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Common.HandleModel
{
    public class ModelWebResult
    {
        public decimal? OperationResult { get; set; }
    }
}
