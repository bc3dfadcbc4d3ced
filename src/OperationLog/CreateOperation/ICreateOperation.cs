/*
 * Saves one operation log record built from a CreateOperationInfo.
 */
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.OperationLog.CreateOperation;

/// <summary>
/// 操作日志新建工具
/// </summary>
public interface ICreateOperation
{
    void SaveOperation(CreateOperationInfo operation);
}
