/*
 * Declares an internal proxy that runs an Action under a function status. The status is named
 * either by a string function id or by a FunctionStatusId value. Data ids are passed as one
 * string, as a list, or as an optional string that defaults to null. The proxy also exposes the
 * current status, status lookups, the function_status row and a lock-prompt flag.
 */
using System;
using System.Collections.Generic;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.IService
{
    internal interface IFunctionStatusProxyService
    {
        void Run(string functionID, string dataID, Action action);
        void Run(string functionID, List<string> dataIDList, Action action);
        void Run(string functionID, Action action, string dataIDs = null);
        void Run(FunctionStatusId functionStatus, string dataID, Action action);
        void Run(FunctionStatusId functionStatus, List<string> dataIDList, Action action);
        void Run(FunctionStatusId functionStatus, Action action, string dataIDs = null);
        FunctionStatus FunctionCurrentStatus { get; }
        FunctionStatus GetFunctionStatus(string functionID);
        FunctionStatus GetFunctionStatus(FunctionStatusId functionStatus);
        function_status Get(string functionID);
        /// <summary>
        /// 锁住后是否要提示
        /// </summary>
        bool IsTipWhenLock { get; set; }

        void Edit(FunctionStatusEditDTO functionStatus);
    }
}
