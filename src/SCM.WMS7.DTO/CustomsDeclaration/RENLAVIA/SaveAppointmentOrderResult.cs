/*
 * Returns the AppointmentOrderId string of the saved appointment order.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.RENLAVIA
{
    public class SaveAppointmentOrderResult
    {
        public string AppointmentOrderId { get; set; }
    }
}
