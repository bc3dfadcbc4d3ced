/*
 * Links a user to an area with an authorization flag; it is declared in the Edit namespace
 * although it sits beside the Query types.
 */
using SCM.WMS7.DTO.Query;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class UserAreaImportDTO
    {
        public string AREA_ID { get; set; }
        public string IS_AUTHORIZATION { get; set; }
        public string USER_ID { get; set; }
    }
}
