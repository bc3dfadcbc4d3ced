// Stand-in for another system of the suite (SCM.EAP.ServiceContract.Service.Interface, the equipment automation
// system's contract), which can't be had: declared from its uses in src/. SCM.StandIns.EAPHandlerService595
// implements it; the host registers that class for the interface.
using SCM.StandIns;

namespace SCM.EAP.ServiceContract.Service.Interface
{
    public interface IEAPHandlerService595
    {
        /// <summary>Hands the data to the equipment automation system at the given address; gives back what was sent.</summary>
        SuiteSentData SendDataToEap(string url, object data);
    }
}
