// Part of the stand-in for the appointment management system (AmsStandIn): a dock the AMS holds, with the fields
// its dock search (SCMAppointmentService/GetDockList) answers and the service reads (DockId, DockName). The AMS's
// docks are its own master data, which no call of the service sends it: the host's settings list them (Suite:Docks).
namespace SCM.StandIns
{
    public class AmsDock
    {
        public string DockId { get; set; }
        public string DockName { get; set; }
    }
}
