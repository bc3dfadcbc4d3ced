using Dapper;
using MySqlConnector;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.View;
using Quantum.Framework;
using SCM.Contract.Cloud.IService;
using Newtonsoft.Json;
using System.Net.Http;
using SCM.Contract.Cloud;
using Quantum.Framework.WebWork;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Print;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.InterfaceBase;
using SCM.Contract.Cloud.DTO;
using Microsoft.Extensions.Logging;
using SCM.Contract.Log.IService;
using SCM.WMS7.DTO.SaveArgument;
using SCM.WMS7.Helper;
using Quantum.FrameworkCore;
using Quantum.Framework.WmsWork;
using System.Net.Http.Headers;
using SCM.Cache;
using SCM.WMS7.DTO.Request;
using SCM.WMS7.DTO.ResultValue;
using SCM.Contract.Log.DTO;
using SCM.Contract.WMS7;

using SCM.Contract.RoleManage;
using SCM.WMS7.DTO.Send;
namespace SCM.WMS7.Service
{
    /// <summary>
    /// 复核服务
    /// </summary>
    public partial class ReviewService : BaseService, IReviewService
    {
    }
}
