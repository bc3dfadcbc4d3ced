/*
 * Carries customer id, customer name and sort id as strings, and is declared in the Edit namespace
 * although it sits in the Other folder.
 */
using SCM.WMS7.DTO.Other;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class RoadOrderDetailImportDTO
    {
        public string CUSTOMER_ID { get; set; }
        public string CUSTOMER_NAME { get; set; }
        public string SORT_ID { get; set; }
    }
}
