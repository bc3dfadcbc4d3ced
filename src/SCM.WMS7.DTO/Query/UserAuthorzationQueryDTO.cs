/*
 * Pairs a user ID with a nullable task assignment sequence.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class UserAuthorzationQueryDTO
    {
        public decimal? TASK_ASSIGN_SEQUENCE { get; set; }
        public string USER_ID { get; set; }
    }
}
