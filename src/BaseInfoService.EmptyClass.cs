using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.Utility.Core;
using Quantum.FrameWorkCore.Utility.NetCore;
using SCM.WMS7.DTO;
using MySqlConnector;
using SCM.WMS7.DTO.Query;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.DTO.Enums;
using System.Transactions;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Other.Enums;
using SCM.WMS7.Service.IService.IOriginal;
using SCM.WMS7.DTO.Other.WH;
using Quantum.FrameWorkCore.CommonModels;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Other;
using Quantum.Applications.Types;
using Quantum.Applications.Utility;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using SCM.Contract.Cloud.MQCall.send;
using SCM.WMS7.Service.Base;
using static Microsoft.EntityFrameworkCore.DbLoggerCategory.Database;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, IBaseInfoService, IInternalBaseInfoService
    {
    }
}
