/*
 * Carries one filter condition for an ORPS_GUID setting. Unlike the OP filter row it also has its
 * own GUID, and every part of the condition, including LOGIC and GROUP, is a string.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class OwnerRPSettingFilterEditDTO
    {
        public string ORPS_GUID { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string FILTER_FIELD { get; set; }
        public string FILTER_TABLE { get; set; }
        public string FILTER_VALUE { get; set; }
        public string GROUP { get; set; }
        public string GUID { get; set; }
        public string LOGIC { get; set; }
        public string OPERATOR { get; set; }
    }
}
