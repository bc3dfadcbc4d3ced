/*
 * Holds a call message's GUID and nullable creation time.
 */
using System;
namespace SCM.WMS7.DTO.Query
{
    public class CallMessageQueryDTO
    {
        public DateTime? CREATED_DATE { get; set; }
        public string GUID { get; set; }
    }
}
