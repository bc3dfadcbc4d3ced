/*
 * Identifies an inventory move by its id and a source warehouse id.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.Request
{
    public class TRInvMoveRequestDTO
    {
        public string MoveId { get; set; }
        public string SourceWhGid { get; set; }
    }
}
