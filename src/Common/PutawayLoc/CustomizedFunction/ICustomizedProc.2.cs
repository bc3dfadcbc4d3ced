/*
 * Customized process: options arrive through SetCustomizedProcOptions, and the parameterless
 * Process does the work.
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
