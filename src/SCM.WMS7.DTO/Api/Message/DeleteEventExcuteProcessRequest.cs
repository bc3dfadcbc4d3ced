/*
 * Holds an EsGUID, an EventExecuteProcessType and a list of decimal LineIDs for a delete request.
 */
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.Message
{
    public class DeleteEventExcuteProcessRequest
    {
        public string EsGUID { get; set; }
        public EventExecuteProcessType EventProcessType { get; set; }
        public List<decimal> LineIDs { get; set; }
    }
}
