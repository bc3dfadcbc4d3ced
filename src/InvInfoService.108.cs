using AutoMapper;
using MySqlConnector;
using Panda.DynamicWebApi.Attributes;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.Framework.Core.Utility;
using Quantum.Framework.DynamicWebApi;
using Quantum.Framework.Excel;
using Quantum.Framework.Excel.NPOI;
using Quantum.Framework.ExportManagement;
using Quantum.Framework.Infrastructure;
using Quantum.Framework.Utility;
using Quantum.FrameWorkCore.BaseClass.Dictionary;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.BaseClass.Service.IService.DTO;
using Quantum.FrameWorkCore.BaseClass.Utility;
using Quantum.FrameWorkCore.Data;
using Quantum.FrameWorkCore.DataAccess;
using Quantum.FrameWorkCore.Domain;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Entity;
using Quantum.FrameWorkCore.Logger;
using Quantum.FrameWorkCore.NetCore;
using Quantum.FrameWorkCore.WebApp.Handlers;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Mobile;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.FileHandler;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Main;
using SCM.WMS7.Service.OutBoundServices;
using SCM.WMS7.Service.PickingStrategies;
using SCM.WMS7.Service.Support.ProductSqlGenerator;
using SCM.WMS7.Service.Support.Rule.Alloc;
using SCM.WMS7.Service.Support.Rule.CountRuleManager;
using SCM.WMS7.Service.Support.Rule.Qc;
using SCM.WMS7.Service.Transfer.ImportErrorMessage;
using System.Collections.Concurrent;
using System.Dynamic;
using System.Linq.Expressions;

namespace SCM.WMS7.Service
{
    public partial class InvInfoService : BaseService, IOutboundInfoService
    {
    }
}
