/*
 * Carries a single IsCommit flag, which is false unless set.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.QC
{
    public class QcProcessOptions
    {
        public bool IsCommit { get; set; }
    }
}
