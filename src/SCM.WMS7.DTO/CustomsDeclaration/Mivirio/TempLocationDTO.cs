/*
 * A location with an int DISTANCE that defaults to zero.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.Mivirio
{
    public class TempLocationDTO
    {
        public int DISTANCE { get; set; }
        public string LOC { get; set; }
    }
}
