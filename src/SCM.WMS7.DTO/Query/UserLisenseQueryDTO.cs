/*
 * Groups a user's ID with that user's task assignment detail entries; the list is null until
 * assigned.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class UserLisenseQueryDTO
    {
        public string USER_ID { get; set; }
        public List<UserLisenseDetailQueryDTO> userlisensedetail { get; set; }
    }
}
