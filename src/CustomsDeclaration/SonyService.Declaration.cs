using AutoMapper;
using Newtonsoft.Json;
using Quantum.Applications;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Common;
using Quantum.FrameWorkCore.Common.Extensions.Expressions;
using Quantum.FrameWorkCore.Common.Extensions.Reflection;
using Quantum.FrameWorkCore.DTO.Api;
using Quantum.FrameWorkCore.EFEx.EFDbContext;
using Quantum.FrameWorkCore.EFEx.Enum;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Interface;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.DBContext;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.ExportTemplate;
using SCM.WMS7.Service.HttpServices;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SonyService : BaseService, ISonyService, ICustomizedImport
    {
    }
}
