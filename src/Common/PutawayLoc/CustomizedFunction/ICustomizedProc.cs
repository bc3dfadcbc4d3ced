/*
 * Takes CustomizedProcOptions through a setter and runs through a parameterless Process.
 */
using SCM.WMS7.DTO.Other.Options;

namespace SCM.WMS7.Service.Common.PutawayLoc.CustomizedFunction
{
    public interface ICustomizedProc
    {
        void SetCustomizedProcOptions(CustomizedProcOptions customizedProcOptions);
        void Process();
    }
}
