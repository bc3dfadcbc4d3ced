/*
 * Declares one method that maps a parameter string and warehouse info to a string-to-string
 * dictionary.
 */
using Quantum.FrameWorkCore.CommonModels;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public interface IWMSConvertValue
    {
        Dictionary<string, string> GetConvertDictionary(string param, DTO_WMS_WAREHOUSE_INFO getWhInfo_unity);
    }
}
