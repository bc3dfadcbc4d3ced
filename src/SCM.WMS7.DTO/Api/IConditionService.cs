/*
 * Declares one method that returns an int array for a list of force lot field names.
 */
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public interface IConditionService
    {
        int[] GetForceMatchLotFields(List<string> forceLotFields);
    }
}
