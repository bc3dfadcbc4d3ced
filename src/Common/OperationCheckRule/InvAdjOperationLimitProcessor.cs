/*
 * Supplies the generic operation-limit check with inventory adjustment records. The base processor
 * is told which column holds the record id and is given a loader that reads the adjustments for a
 * batch of ids. Everything else comes from the base class.
 */
using Zentavia.Framework.Poco;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.WebWork.Model.OperationCheckRule;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WebUI.Controller;
using Quantum.Framework.Core.Attr.ConstraintParser;
using Quantum.Framework.Core.Enum;
using SCM.Contract.Common;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WMS7.WebRequest;
using SCM.Contract.WMS7.WebRequest.Edit;
using SCM.Contract.WMS7.WebResult.Query;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Validation;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.TableProvider;
using SCM.WMS7.WebWork.Controllers;
using SCM.WMS7.WebWork.Controllers.API;
using SCM.WMS7.WebWork.Model.Query;
using SCM.WMS7.BarcodeEngine;
using SCM.WMS7.BarcodeEngine.Demo;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Linq;
using System.Linq.Expressions;
using Dapper;
using SCM.WMS7.Service.Common.OrderInterception.ValidateInventoryLock;
using SCM.WMS7.Service.TableAnalysis.RuleAnalysis;

namespace SCM.WMS7.Service.Common.OperationCheckRule
{
    public class InvAdjOperationLimitProcessor : OperationLimitAbstratorProcessor<inv_adj>
    {
        public InvAdjOperationLimitProcessor(IWmsWorkContext unity, CrudRepositoryBase repo, CacheOwnerInfo cacheOwnerInfo, OpertaionLimitResult opertaionLimitResult) : base(unity, repo, cacheOwnerInfo, opertaionLimitResult)
        {

        }
        /// <summary>
        /// Column name the base processor treats as each adjustment's id.
        /// </summary>
        protected override string IdField => "ADJ_ID";

        /// <summary>根据提供的Id取得需要验证的操作对象</summary>
        protected override List<inv_adj> GetData(List<string> ids)
        {
            // One query returns every adjustment whose ADJ_ID is in ids. Unknown ids produce no
            // row, so the list can be shorter than ids, and an empty ids list gives an empty
            // result.
            return repo.GetByQuery<inv_adj>(x => ids.Contains(x.ADJ_ID), true, true);
        }
    }
}
