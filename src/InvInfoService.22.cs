/*
 * Builds a SQL WHERE clause for a search, qualifying each query field with the upper-cased name of
 * the entity type that declares it. Query items are rewritten in place before the parameters' own
 * GetSqlWhere produces the text, so the caller's SearchParameters keep the prefixed fields
 * afterwards.
 */
using SCM.Contract.TMS7.DTO;
using SCM.Contract.WebWork.DTO;
using SCM.Resources;
using SCM.WMS7.DTO;
using SCM.WMS7.Model;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.EFCore;
using Quantum.FrameWorkCore.Extensions;
using Quantum.FrameWorkCore.Models;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.ValidatedException;
using Quantum.FrameWorkCore.WebApp;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.Contract.WMS7.DTO;
using SCM.Contract.WebWork.IService;
using SCM.Contract.Common.DTO;
using SCM.Contract.Common.Data;
using SCM.Contract.WMS7.IService;
using SCM.Contract.TMS7.IService;
using AutoMapper;
using SCM.Contract.WMS7.DTO.WMS7Query;
using Newtonsoft.Json;
using SCM.Contract.Configration.IService;
using SCM.Contract.Configration.IEntity;
using SCM.Contract.WMS7.Data;
using MySqlConnector;
using Dapper;
using System.Net.Http;
using SCM.WMS7.RequestModel;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 服务接口
    /// </summary>
    public partial class InvInfoService : BaseService, IService.IOutboundInfoService
    {
        
        private string GetSearchSqlWhere(List<Type> types,SearchParameters seachParameters)
        {
            if (seachParameters.QueryModel.Items != null && seachParameters.QueryModel.Items.Count > 0)
            {
                // Property lists are read once per type here, not once per query item.
                var models = types.Select(s => new
                {
                    TYPE_NAME = s.Name.ToUpper(),
                    PROPS = s.GetProperties()
                }).ToList();
                foreach (var item in seachParameters.QueryModel.Items)
                {
                    // The first listed type with a property of exactly this name wins, so list
                    // order settles shared names: with Order then Sku both declaring Qty, field
                    // Qty becomes ORDER.Qty.
                    var model = models.FirstOrDefault(f => f.PROPS.FirstOrDefault(p => p.Name == item.Field) != null);
                    // Fields that match no type stay unqualified.
                    if (model != null)
                    {
                        item.Field = $"{model.TYPE_NAME}.{item.Field}";
                    }
                }
            }

            return seachParameters.GetSqlWhere();
        }
    }
}
