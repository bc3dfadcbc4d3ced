/*
 * Holds a wave status code and its description, both as strings.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class MetroSerialPickQuery
    {
        public string WAVE_STATUS_SC { get; set; }
        public string WAVE_STATUS_SC_DESCR { get; set; }
    }
}
