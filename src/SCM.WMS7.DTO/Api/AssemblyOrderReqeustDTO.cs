/*
 * Wraps the received lines of an assembly order in one list.
 */
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class AssemblyOrderReqeustDTO
    {
        public List<AssemblyOrderReceivedReqeustDTO> RECEIVED_LIST { get; set; }
    }
}
