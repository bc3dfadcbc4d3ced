/*
 * Wraps a list of SyncResult failures; the list is null until assigned.
 */
using SCM.WMS7.DTO.Other;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class PartSuccessDTO
    {
        public List<SyncResult> FailResults { get; set; }
    }
}
