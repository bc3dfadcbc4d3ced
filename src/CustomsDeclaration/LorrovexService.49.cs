using FluentFTP;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Panda.DynamicWebApi.Attributes;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.Configration.DTO.Database;
using SCM.Configration.DTO.Query;
using SCM.Configration.DTO.Result;
using SCM.Configration.IService.Database;
using SCM.Configration.Service.Database;
using SCM.Contract.Api.Common;
using SCM.Contract.Api.Common.api;
using SCM.Contract.Api.ConvertValue;
using SCM.Contract.Api.Dto.Common;
using SCM.Contract.Api.WMS7.IService;
using SCM.Contract.Api.WMS7.IService.Base;
using SCM.Contract.Api.WMS7.IService.CustomsDeclaration;
using SCM.Contract.Api.WMS7.IService.OrderProcessor;
using SCM.Contract.Common;
using SCM.Contract.ConvertValue;
using SCM.Contract.Enum;
using SCM.TMS7.DTO.Query;
using SCM.TMS7.DTO.Result;
using SCM.TMS7.Model.MapperConfig;
using SCM.Util.Log;
using SCM.WMS7.Contract.IService;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.CustomsDeclaration.LORROVEX;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Result;
using SCM.WMS7.Model.DTO;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Helper.BaseInfoChecker;
using SCM.WMS7.Service.Common.Helper.Collector;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.IService.ComponentApi;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using SCM.WMS7.Service.IService.Query;
using System.Collections.Concurrent;
using MODELS = SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class LorrovexService : BaseService, ILorrovexService
    {
    }
}
