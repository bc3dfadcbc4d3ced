/*
 * Declares, inside the partial EvtatroService service class, a delegate type for a method that
 * takes a receipt edit DTO, a warehouse configuration query, the logged-in user, a session id and
 * a log id, and returns a SyncResult.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.Utilities;
using Quantum.FrameWorkCore.Extensions;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.CommonModels.Page;
using SCM.WMS7.DTO.Report;
using SCM.Contract.Common.DTO.Other;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Core.Helper.LoadFile;
using Quantum.FrameWorkCore.Json;
using SCM.Service.Common.IService;
using SCM.RoleManage.DTO;
using Dapper;
using SCM.Client.Common.WebUntillity.Client;
using Newtonsoft.Json;
using SCM.WMS7.DTO.Other.ReceiptJson;
using SCM.WMS7.DTO.Other.WaveJson;
using SCM.WMS7.DTO.Query.Other;
using SCM.Common.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.Common.Untillity;
using SystemFileInfo = System.IO.FileInfo;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class EvtatroService : BaseService, IEvtatroService
    {
        /// <summary>
        /// The delegate is nested in the class, so outside code names it as
        /// EvtatroService.SaveReceiptShippingDelegate. Any method with this exact parameter order
        /// and a SyncResult return type can be bound to it.
        /// </summary>
        public delegate SyncResult SaveReceiptShippingDelegate(ReceiptEditDTO obj, WHConfigQueryDTO wh, DTO_LOGIN_USER_INFO loginUser, string userssid, string logId);
    }
}
