/*
 * Holds a nullable begin date and a nullable end date, plus status and type text. No check here
 * keeps the begin date before the end date.
 */
using System;
namespace SCM.WMS7.DTO.Api.QUARETOR
{
    public class InvCountFilterQueryDTO
    {
        public DateTime? BEGIN_INVCOUNT_DATE { get; set; }
        public DateTime? END_INVCOUNT_DATE { get; set; }
        public string INVCOUNT_STATUS_SC { get; set; }
        public string INVCOUNT_TYPE_SC { get; set; }
    }
}
