using FluentFTP;
using Nest;
using Newtonsoft.Json.Linq;
using Quantum.Applications;
using Quantum.Applications.ServiceModel;
using Quantum.Applications.ServiceModel.CommonModels;
using Quantum.Framework;
using Quantum.Framework.Core.StandardLib;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.ExtensionEx.ExpEx;
using Quantum.FrameWorkCore.EFEx.ExtensionEx.Pagination;
using Quantum.FrameWorkCore.EFEx.ExtensionEx.Query;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Filters;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.Configration.IService;
using SCM.Contract.WMS7.IService;
using SCM.RoleManage.DTO;
using SCM.RoleManage.IService;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Right;
using SCM.WMS7.DTO.Show;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Engine;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.IService.WebApi;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Tools.VariableUtils;
using System;

namespace SCM.WMS7.Service
{
	public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
	{
	}
}
