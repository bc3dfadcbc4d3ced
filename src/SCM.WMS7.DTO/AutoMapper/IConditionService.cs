using System.Collections.Generic;
namespace SCM.WMS7.DTO.AutoMapper
{
    public interface IConditionService
    {
        int[] GetForceMatchLotFields(List<string> forceLotFields);
    }
}
