/*
 * Records quantities against stock rows or stock keys. Reduce takes a row, Reset clears all
 * records, and a reset addition process can be attached.
 */
using Quantum.Applications.Process.GenerateData;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Inv.TempUsed;

public interface IInvUsedService
{
    void SetResetAdditionProcess(IDataProcess<IInvUsedService> resetAdditionProcess);


    void Record(vinventory inv,decimal qty);

    /// <summary>
    /// 与inv中的SetInvKeyStore方法具有相同的逻辑含义哟
    /// </summary>
    /// <param name="invKey"></param>
    /// <param name="qty"></param>
    void Record(string invKey, decimal qty);

    void Reduce(vinventory inv);
    
    //清除所有记录
    void Reset();
}
