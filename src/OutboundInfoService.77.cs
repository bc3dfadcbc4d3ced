/*
 * Declares the save-callback signatures used by the outbound info service and a small options
 * holder with two flags. Both delegates take an object, a login user, a userssid string and an
 * optional warehouse config, and return a list of SyncResult. The second also takes an optional
 * condition.
 */
using AutoMapper;
using SCM.WMS7.Service.Common;
using System;
using System.Collections.Generic;
using Quantum.Framework;
using Quantum.Framework.Service;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using SCM.RoleManage.DTO;
using SCM.WMS7.Service.Tools;
using SCM.Configration.DTO;
using Quantum.FrameWorkCore.JsonEx;
using SCM.WMS7.BusinessLibrary.BurdenBusiness;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using Quantum.Applications.Extension;
using Dapper;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.BusinessLibrary.Flow;
using Microsoft.AspNetCore.Http;
using SCM.Contract.WebWork.IService;
using SCM.Configration.DTO.Query;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.SystemBase;
using FluentFTP;
using SCM.WMS7.DTO.EDI;
using Quantum.Framework.Utility;
using SCM.WebWork.Project.BusinessLibrary;
using SCM.WebWork.Project.BusinessModel;
using C = Quantum.FrameWorkCore.WebUI.C;
using Microsoft.Extensions.DependencyInjection;

namespace SCM.WMS7.Service
{
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// The wh parameter defaults to null, so a caller can invoke an instance of this delegate
        /// with only the first three arguments.
        /// </summary>
        public delegate List<SyncResult> SaveDelegate(object obj, DTO_LOGIN_USER_INFO loginUser, string userssid, WHConfigQueryDTO wh = null);
        /// <summary>
        /// This has the same shape as SaveDelegate plus a trailing condition object. Both optional
        /// parameters default to null.
        /// </summary>
        public delegate List<SyncResult> SaveWithConditionDelegate(object obj, DTO_LOGIN_USER_INFO loginUser, string userssid, WHConfigQueryDTO wh = null, object condition = null);
    }
    public class OutboundInfoOptions
    {
        //拆单是否验证托盘/箱数量
        public bool IsCheckSplitPickContainerQty { get; set; }

        //是否根据Udf的变化触发流程
        public bool TriggerUDFFlow { get; set; }

        /// <summary>
        /// After construction, IsCheckSplitPickContainerQty is true, while TriggerUDFFlow keeps the
        /// bool default of false until a caller sets it.
        /// </summary>
        public OutboundInfoOptions()
        {
            this.IsCheckSplitPickContainerQty = true;
        }
    }
}
