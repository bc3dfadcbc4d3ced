/*
 * Pairs a user's ID with the user's name, both as strings.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class TallymanDataQuery
    {
        public string USER_ID { get; set; }
        public string USER_NAME { get; set; }
    }
}
