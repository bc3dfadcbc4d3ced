using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IServiceInternalImpl;
using Panda.DynamicWebApi.Attributes;
using SCM.WMS7.Model.Context;
using SCM.WMS7.DTO.Edit;
using Quantum.FrameWorkCore.Util;
using SCM.WMS7.Service.First;
using Autofac.Util;
using SCM.Contract.Message;
using SCM.WMS7.Service.Common;
using SCM.RoleManage.DTO;
using SCM.WMS7.Service.InternalImpl;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Api;
using static SCM.WMS7.DTO.AutoMapper;
using Quantum.Applications;
using SCM.WMS7.DTO.Api.NewInterface;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.DTO.Api.NewSkillSetApiDTo;
using SCM.WMS7.Service.Sheduler;
using MySqlConnector;
using SCM.Common.CommonDTO;
using SCM.Contract.Mobile.DTO;
using Panda.DynamicWebApi.Filters;
namespace SCM.WMS7.Service
{
    [DynamicWebApiController]
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
    }
}
