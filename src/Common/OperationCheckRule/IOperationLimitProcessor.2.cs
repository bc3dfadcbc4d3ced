/*
 * Init takes operation limit info; Execute returns an OpertaionLimitResult.
 */
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service.Common.OperationCheckRule
{
    public interface IOperationLimitProcessor
    {
        void Init(OpertaionLimitInfo opertaionLimitInfo);

        OpertaionLimitResult Execute();
    }
}
