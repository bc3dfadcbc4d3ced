/*
 * Holds a code, a name and an owner as three text values.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.QuickSearch
{
    public class QuickSearchBasicDataDTO
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public string OwnerId { get; set; }
    }
}
