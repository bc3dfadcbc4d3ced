using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The print_point_detail row as the UI edits and lists it (registered against print_point_detail with AddModelDto in RegisterOraModel).
    /// </summary>
    public class PrintPointDetailQueryDTO
    {
        public string CARRIER_ID { get; set; }
        public string IS_ACTIVE { get; set; }
        public string PRINTER_NAME { get; set; }
        public string PRINT_FUNCTION { get; set; }
        public string PRINT_POINT_ID { get; set; }
        public string PRINT_TYPE_SC { get; set; }
    }
}
