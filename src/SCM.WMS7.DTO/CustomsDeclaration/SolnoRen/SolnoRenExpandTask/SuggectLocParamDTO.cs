/*
 * Holds a list of task ids that is null until assigned.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.SolnoRen.SolnoRenExpandTask
{
    public class SuggectLocParamDTO
    {
        public List<string> TaskIds { get; set; }
    }
}
