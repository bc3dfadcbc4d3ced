using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The temperature_acquisition row as the UI edits and lists it (registered against temperature_acquisition with AddModelDto in RegisterOraModel).
    /// </summary>
    public class TemperatureAcquisitionQueryDTO
    {
        public int ID { get; set; }
    }
}
