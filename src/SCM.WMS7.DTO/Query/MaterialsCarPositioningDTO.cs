/*
 * Carries four strings (a barcode, a location, a warehouse id and IId), with mixed-case names
 * unlike the column-style DTOs around it.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class MaterialsCarPositioningDTO
    {
        public string Barcode { get; set; }
        public string IId { get; set; }
        public string Loc { get; set; }
        public string WHID { get; set; }
    }
}
