/*
 * Declares create, edit, delete by guid and search for serial intercept records.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface ISerialInterceptService
    {
        string Create(SerialInterceptEditDTO serialInterceptModel);
        void Delete(List<string> guids);
        void Edit(SerialInterceptEditDTO serialInterceptModel);
        List<serial_intercept> Search(SearchParameters searchParameters);
        serial_intercept GetSerialInterceptByGuid(string guid);
        /// <summary>
        /// Takes either a loaded serial_intercept or its guid, while Create and Edit take the edit
        /// DTO instead.
        /// </summary>
        void SetSerialIntercept(serial_intercept serialIntercept);
        void SetSerialIntercept(string guid);
    }
}
