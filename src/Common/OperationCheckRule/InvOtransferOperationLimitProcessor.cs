/*
 * Supplies the operation-limit check with outbound transfer records. They are read from the
 * repository by OTRANSFER_ID, or, when no ids are given, built from the order object the base
 * processor holds. This lets rules run on an order that exists only in memory.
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
using Quantum.FrameWorkCore.EFEx.Model;
using SCM.WMS7.Service.Common.OrderInterception.ValidateInventoryLock;
using SCM.WMS7.Service.TableAnalysis.RuleAnalysis;

namespace SCM.WMS7.Service.Common.OperationCheckRule
{
    public class InvOtransferOperationLimitProcessor : OperationLimitAbstratorProcessor<inv_otransfer>
    {
        public InvOtransferOperationLimitProcessor(IWmsWorkContext unity, CrudRepositoryBase repo, CacheOwnerInfo cacheOwnerInfo, OpertaionLimitResult opertaionLimitResult) : base(unity, repo, cacheOwnerInfo, opertaionLimitResult)
        {

        }
        /// <summary>
        /// Column name the base processor treats as each transfer's id.
        /// </summary>
        protected override string IdField => "OTRANSFER_ID";

        /// <summary>根据提供的Id取得需要验证的操作对象</summary>
        protected override List<inv_otransfer> GetData(List<string> ids)
        {
            // Null and empty ids are handled alike: the check falls back to the in-memory order.
            if (ids == null || !ids.Any())
            {
                // With neither ids nor an order there is nothing to check, and an empty list is
                // returned.
                if (order == null)
                {
                    return new List<inv_otransfer>();
                }
                // The held order is expected to be an InvOtransferEditDTO; it is mapped to a
                // transfer entity, giving a one-element list.
                var dto = this.order as SCM.WMS7.DTO.Edit.InvOtransferEditDTO;
                var entity = AutoMapperTool.Map<SCM.WMS7.DTO.Edit.InvOtransferEditDTO, inv_otransfer>(dto);
                return new List<inv_otransfer>() { entity };
            }
            // Unknown ids yield no row, so the list may be shorter than ids.
            return repo.GetByQuery<inv_otransfer>(x => ids.Contains(x.OTRANSFER_ID), true, true);
        }
    }
}
