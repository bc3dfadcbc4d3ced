using System;

namespace SCM.WMS7.DTO.Workbench
{
    /// <summary>
    /// An order on the pick-and-sow workbench (PickAndSowingWorkbenchService.GetAll): its id, its creation date and its
    /// user defined fields by their own number (SO_UDF20 as UDF20), among them the workbench's status field, which
    /// GetAll sorts by the last part of its name.
    /// </summary>
    public class PickAndSowingWorkbenchOrderDTO
    {
        public string ORDER_ID { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string UDF1 { get; set; }
        public string UDF10 { get; set; }
        public string UDF11 { get; set; }
        public string UDF12 { get; set; }
        public string UDF13 { get; set; }
        public string UDF14 { get; set; }
        public string UDF15 { get; set; }
        public string UDF16 { get; set; }
        public string UDF17 { get; set; }
        public string UDF18 { get; set; }
        public string UDF19 { get; set; }
        public string UDF2 { get; set; }
        public string UDF20 { get; set; }
        public string UDF21 { get; set; }
        public string UDF22 { get; set; }
        public string UDF23 { get; set; }
        public string UDF24 { get; set; }
        public string UDF25 { get; set; }
        public string UDF26 { get; set; }
        public string UDF27 { get; set; }
        public string UDF28 { get; set; }
        public string UDF29 { get; set; }
        public string UDF3 { get; set; }
        public string UDF30 { get; set; }
        public string UDF31 { get; set; }
        public string UDF32 { get; set; }
        public string UDF33 { get; set; }
        public string UDF34 { get; set; }
        public string UDF35 { get; set; }
        public string UDF4 { get; set; }
        public string UDF5 { get; set; }
        public string UDF6 { get; set; }
        public string UDF7 { get; set; }
        public string UDF8 { get; set; }
        public string UDF9 { get; set; }
    }
}
