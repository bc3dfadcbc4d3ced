using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Output;
using Quantum.FrameWorkCore.EFEx.Input;
using Quantum.FrameWorkCore.EFEx.Repository;
using Quantum.FrameWorkCore.EFEx.Context;
using Quantum.FrameWorkCore.DFSpace.MultiTenat;
using System.ServiceModel;
using Quantum.FrameWorkCore.EFEx.Batch;
using SCM.WMS7.Service.IService.Rule;
using Quantum.FrameWorkCore.Infrastructure.Log;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.BasicConstraint;
using Quantum.FrameWorkCore.StandardLibrary.Enum;
using SCM.WMS7.DTO.Output.Rule;
using Quantum.FrameWorkCore.Common.Infrastructure.Exception;
using System.Net.Http;
using Newtonsoft.Json;
using WinVox.Client;
using Quantum.FrameWorkCore.NetCore.WebApi.Core;
using Microsoft.Extensions.Configuration;
using Quantum.FrameWorkCore.StandardLibrary.Common;
using Quantum.FrameWorkCore.Common.Infrastructure;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.BasicQuery;
using SCM.WMS7.DTO.Api.Common;
using Quantum.FrameWorkCore.NetCore.WebApi.ApiResults;
using SCM.WMS7.DTO.Api.RfidWebApi;
using SCM.WMS7.DTO.Other.Api;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
    }
}
