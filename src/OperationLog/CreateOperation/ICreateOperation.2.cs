/*
 * Declares one method that saves an operation described by a CreateOperationInfo.
 */
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service.OperationLog.CreateOperation
{
    public interface ICreateOperation
    {
        void SaveOperation(CreateOperationInfo operation);
    }
}
