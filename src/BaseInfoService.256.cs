using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using Quantum.FrameWorkCore.BaseClass.DB;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Dapper;
using SCM.Contract.Common;
using Quantum.FrameWorkCore.BaseClass.Service.PluginsManager;
using SCM.Contract.WebWork.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.Contract.WMS7;
using Quantum.Applications.PostProcPluginsParam;
using SCM.WMS7.Service.Common.QcRules;
using SCM.Contract.Log;
using System.Data.Common;
using SCM.Applications.SPluginsParam;
using Pomelo.EntityFrameworkCore.MySql.Storage;
using Microsoft.AspNetCore.Http;
using Panda.DynamicWebApi;
using Microsoft.EntityFrameworkCore.Storage;
using Newtonsoft.Json;
using System.Data.SqlTypes;
using Castle.Components.DictionaryAdapter.Xml;

using SCM.Contract.Cloud;
using Quantum.Framework.Infrastructure;
using LocationModel = SCM.WMS7.Model.Models.location;
using Quantum.FrameWorkCore.Utility;
using SCM.Contract.ConvertValue;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 基础信息服务
    /// </summary>
    public partial class BaseInfoService
        : BaseService, IBaseInfoService, IInternalBaseInfoService
    {       
    }
}
