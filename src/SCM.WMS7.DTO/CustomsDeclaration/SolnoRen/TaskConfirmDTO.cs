/*
 * Holds a single string property, EndLoc, and nothing else.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.SolnoRen
{
    public class TaskConfirmDTO
    {
        public string EndLoc { get; set; }
    }
}
