/*
 * Holds a single string, EXECUTE_STATUS_TAG, and has no logic.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class PutawayWorkBenchConfigEditDTO
    {
        public string EXECUTE_STATUS_TAG { get; set; }
    }
}
