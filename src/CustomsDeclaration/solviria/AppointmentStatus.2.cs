/*
 * Defines two appointment statuses with spaced values: Picking is 30 and Picked is 40.
 */
using System.ComponentModel;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria
{
    public enum AppointmentStatus
    {
        [Description("拣货中")]
        Picking = 30,

        [Description("拣货完成")]
        Picked = 40,
    }
}
