/*
 * Appointment status codes: 0 Nothing, 10 new, 30 picking, 40 picked.
 */
using System.ComponentModel;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria
{
    public enum AppointmentStatus
    {
        Nothing = 0,
        [Description("新建")]
        New = 10,
        [Description("拣货中")]
        Picking = 30,
        [Description("拣货完成")]
        Picked = 40
    }
}
