/*
 * Carries only an int ID, which reads 0 when no value is set.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class TemperatureAcquisitionEditDTO
    {
        public int ID { get; set; }
    }
}
