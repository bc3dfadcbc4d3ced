/*
 * Declares two nested members of the LF customs filing service: a numbered state enum and a
 * delegate type for a method that builds LPNs from a list of sku_tc_qr rows and returns
 * decimal-to-decimal results.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq.Expressions;
using SCM.Contract;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.IService;
using SCM.Contract.TMS7;
using SCM.Contract.Common;
using SCM.Contract.Cloud;
using SCM.Contract.WebWork.IService;
using SCM.Contract.Mobile;
using SCM.Contract.Configration;
using SCM.Contract.RoleManage;
using SCM.Contract.Log;
using Panda.DynamicWebApi.Attributes;

using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.PrintModel;
using SCM.WMS7.DTO.Api.ETL;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.RoleManage.DTO;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.Extensions;
using SCM.Contract.BMS7.IService;
using System.Text.Json;


namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// LF海关备案申报
    /// </summary>
    public partial class LFService : Quantum.FrameWorkCore.BaseClass.Service.BaseService , SCM.WMS7.Service.IService.ILFService, SCM.WMS7.Service.Common.ApplicationService.IAppService
    {
        /// <summary>
        /// Values run from 1 to 8 with no member at 0, so an unset or default value casts to 0 and
        /// matches no named state.
        /// </summary>
        public enum QRStateEnum
        {
            R = 1,
            I = 2,
            W = 3,
            V = 4,
            S = 5,
            VS = 6,
            RT = 7,
            Inv = 8,
        }

 /// <summary>
 /// Any target must accept the warehouse configuration, the logged-in user and the userssid
 /// alongside the rows, and return a ConcurrentDictionary keyed and valued by decimal.
 /// </summary>
 protected delegate ConcurrentDictionary<decimal, decimal> CreateLpn(List<sku_tc_qr> receiptDetailLpnList, WHConfigQueryDTO wh, Quantum.FrameWorkCore.CommonModels.DTO_LOGIN_USER_INFO loginUser, string userssid);

    }
}
