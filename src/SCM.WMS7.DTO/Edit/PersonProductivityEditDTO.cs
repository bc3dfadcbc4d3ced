/*
 * Carries only a PERSON_PRODUCTIVITY_ID and its IS_ACTIVE flag, both as strings.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class PersonProductivityEditDTO
    {
        public string IS_ACTIVE { get; set; }
        public string PERSON_PRODUCTIVITY_ID { get; set; }
    }
}
