/*
 * Saves the detail rows of relay rule sets, tally rules and sorter rules under a given parent id,
 * each through its own rule service resolved from the Unity container. Each method handles rows
 * one at a time and turns any exception into a SyncResult that holds the message and the DTO, then
 * moves on. The returned list therefore holds only failures and is empty when every row was saved.
 * Relay and tally details are matched to rows already stored under the parent and then created or
 * updated. Sorter details are checked for duplicate customers, active customers and known ports,
 * and are only ever created.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using AutoMapper;
using Quantum.Application;
using Quantum.Applications;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CacheEx;
using Quantum.FrameWorkCore.CalExEngine;
using Quantum.FrameWorkCore.CommonModel;
using Quantum.FrameWorkCore.DapperEx;
using Quantum.FrameWorkCore.Domain.RepositoryContract;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.DTO;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Utilities;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using Quantum.Framework.CacheHelper;
using Quantum.Framework.Enums;
using Quantum.Framework.Helpers;
using Quantum.Framework.Infrastructure;
using Quantum.Framework.WebApp;
using SCM.Contract.Common.IService;
using SCM.Contract.Configration.IService;
using SCM.Contract.Message.IService;
using SCM.Contract.WebWork;
using SCM.Contract.WebWork.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Condition;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Mobile;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.XSD;
using SCM.WMS7.Model.Constant;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.DataSyncService;
using SCM.WMS7.Service.DataSyncService.Erp20190517;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.IService.StatusStrategy;
using SCM.WMS7.Service.Pricing;
using SCM.WMS7.Service.Tools;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 基础信息服务
    /// </summary>
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// 批量插入中继规则下的区域
        /// </summary>
        /// <param name="details"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        private List<SyncResult> BatchInsertRelayRuleSetDetail(List<RelayRuleSetDetailEditDTO> details, string id)
        {
            var results = new List<SyncResult>();
            // Empty input returns an empty result before anything is resolved or queried.
            if (!details.Any())
            {
                return results;
            }
            var context = UnityTool.GetUnityContainer();
            var repo = context.Resolve<CrudRepositoryBase>();
            var _uow = context.Resolve<UnitOfWork<scmwmsContext>>();
            var _iService = context.Resolve<IRelayRuleSetService>();
            // 判断是否存在库区，反写用
            var relayRuleDetails = repo.GetByQuery<relay_rule_set_detail>(r => r.RELAY_RULE_SET_ID == id);
            // Sorting ascending and then reversing puts each area's highest SORT_ID first. For
            // input A/1, B/2, A/3 this gives A3, B2, A1. The groups are A[A3,A1] and B[B2], and
            // reversing them processes B before A.
            details = details.OrderBy(d => d.SORT_ID).ToList();
            details.Reverse();
            foreach (var ds in details.GroupBy(d => d.AREA_ID).Reverse())
            {
                // Only the first row of each area group is saved, which is the row with the
                // highest SORT_ID. The group's other rows appear only in the error results when
                // that save fails.
                var item = ds.FirstOrDefault();
                var relayRule = relayRuleDetails.FirstOrDefault(l => l.AREA_ID == item.AREA_ID);
                try
                {
                    item.RELAY_RULE_SET_ID = id;
                    if (relayRule == null)
                    {
                        _iService.CreateDetail(item);
                    }
                    else
                    {
                        // Copying LINE_ID and GUID from the stored row lets EditDetail update that
                        // row in place rather than insert a second one for the same area.
                        item.LINE_ID = relayRule.LINE_ID;
                        item.GUID = relayRule.GUID;
                        _iService.EditDetail(item);
                    }
                }
                catch (Exception ex)
                {
                    // 同区域下的明细，异常统一抛出
                    foreach (var de in ds)
                    {
                        results.Add(new SyncResult
                        {
                            ERROR_MSG = string.Format(
                                C.R("BaseInfoService_000011"),
                                ex.Message),
                            DATA = de
                        });
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// 批量插入理货规则明明细
        /// </summary>
        /// <param name="tallyRuleList"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        private List<SyncResult> BatchInsertTallyRuleDetail(List<TallyRuleDetailEditDTO> tallyRuleList, string id)
        {
            var results = new List<SyncResult>();
            // Empty input returns an empty result before the allowed types are built or any
            // service is resolved.
            if (!tallyRuleList.Any())
            {
                return results;
            }

            // Only CLASSIFICATION_TYPE values equal to one of these three C.R-resolved names are
            // accepted. The message thrown below lists them, joined by commas.
            var tuningTypeList = new List<string>
            {
                C.R("区域"), C.R("储区"), C.R("货位")
            };
            var context = UnityTool.GetUnityContainer();
            var repo = context.Resolve<CrudRepositoryBase>();
            var _uow = context.Resolve<UnitOfWork<scmwmsContext>>();
            var _iService = context.Resolve<ITallyRuleService>();
            // 判断是否存在分组，反写用
            var tallyRuleDetails = _iService.GetDetailsByTallyRuleId(id);
            foreach (var item in tallyRuleList)
            {
                // A null list from the service is treated as no stored details, so every item is
                // created.
                var tallyRule = tallyRuleDetails == null ? null : tallyRuleDetails.FirstOrDefault(l => l.GROUP_NUMBER == item.GROUP_NUMBER);
                try
                {
                    // The type is checked before the row is created or updated, so a refused row
                    // is not stored.
                    if (!tuningTypeList.Contains(item.CLASSIFICATION_TYPE))
                    {
                        throw new Exception(
                            $"{C.R("CLASSIFICATION_TYPE")}{C.R("BaseInfoService_000015")}:{string.Join(",", tuningTypeList)}{C.R("BaseInfoService_000016")}");
                    }
                    item.TALLY_RULES_ID = id;
                    if (tallyRule == null)
                    {
                        _iService.CreateDetail(item);
                    }
                    else
                    {
                        // The stored row's identity and creation fields are carried over, so the
                        // update keeps its original GUID, line and creator.
                        item.GUID = tallyRule.GUID;
                        item.LINE_ID = tallyRule.LINE_ID;
                        item.CREATED_BY = tallyRule.CREATED_BY;
                        item.CREATED_DATE = tallyRule.CREATED_DATE;
                        _iService.UpdateDetail(item);
                    }
                }
                catch (Exception ex)
                {
                    // Unlike the relay and sorter methods, each failure here reports only its own
                    // item.
                    results.Add(new SyncResult
                    {
                        ERROR_MSG = string.Format(
                            C.R("BaseInfoService_000011"),
                            ex.Message),
                        DATA = item
                    });
                }
            }

            return results;
        }
        /// <summary>
        /// 批量插入分拣规则明细
        /// </summary>
        /// <param name="sorterRuleDetails"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        private List<SyncResult> BatchInsertSorterRuleDetail(List<SorterRuleDetailEditDTO> sorterRuleDetails, string id)
        {
            var results = new List<SyncResult>();
            var context = UnityTool.GetUnityContainer();
            var crudRepositoryBase = context.Resolve<CrudRepositoryBase>();
            var uow = context.Resolve<UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>>();
            var _iService = context.Resolve<ISorterRuleService>();
            // GroupBy reads the whole list before it yields the first group, so removing items
            // inside this loop does not disturb the iteration.
            foreach (var item in from p in sorterRuleDetails group p by p.CUSTOMER_ID into g select g.ToList())
            {
                if (item.Count > 1)                //校验客户代码
                {
                    // All but the last row of a customer are reported and removed. For rows a, b
                    // and c of one customer, a and b become errors and c is kept.
                    for (int i = 0; i < item.Count - 1; i++)
                    {
                        results.Add(new SyncResult
                        {
                            ERROR_MSG = string.Format(C.R("BaseInfoService_000017"), item[i].CUSTOMER_ID),
                            DATA = item[i]
                        });
                        // This removes the row from the caller's own list, so duplicates also
                        // disappear from the list the caller passed in.
                        sorterRuleDetails.Remove(item[i]);
                    }
                }
            }
            var customerIds = sorterRuleDetails.Select(s => s.CUSTOMER_ID).ToList();
            // Customers and ports are each fetched with one query for all remaining rows. Only
            // customers with IS_ACTIVE "Y" and ports with GRID_PORT_TYPE "30" can match.
            var customers = crudRepositoryBase.GetByQuery<customer>(c => customerIds.Contains(c.CUSTOMER_ID) && c.IS_ACTIVE == "Y");
            var sortIds = sorterRuleDetails.Select(s => s.SORTING_PORT).ToList();
            var ports = crudRepositoryBase.GetByQuery<grid_port>(c => sortIds.Contains(c.GRID_PORT_ID) && c.GRID_PORT_TYPE == "30");
            foreach (var item in sorterRuleDetails)
            {
                try
                {
                    // Checks run in a fixed order: blank port, unknown port, then missing or
                    // inactive customer. The first failing check supplies the error message.
                    if (string.IsNullOrEmpty(item.SORTING_PORT))
                    {
                        throw new BusinessException(C.R("BaseInfoService_000018"));
                    }

                    if (ports?.FirstOrDefault(g => g.GRID_PORT_ID == item.SORTING_PORT) == null)
                    {
                        throw new BusinessException(string.Format(C.R("BaseInfoService_000019"), item.SORTING_PORT));
                    }
                    var customer = customers.FirstOrDefault(c => c.CUSTOMER_ID == item.CUSTOMER_ID);
                    if (customer == null)
                    {
                        throw new BusinessException(string.Format(C.R("BaseInfoService_000020"), item.CUSTOMER_ID));
                    }
                    // The name comes from the customer record, so any name passed in on the DTO is
                    // overwritten.
                    item.CUSTOMER_NAME = customer.CUSTOMER_NAME;
                    item.SORTER_RULE_ID = id;
                    _iService.CreateDetail(item);
                }
                catch (Exception ex)
                {
                    // The exception text is used as it is, without the BaseInfoService_000011
                    // wrapper used by the other two methods.
                    results.Add(new SyncResult
                    {
                        ERROR_MSG = ex.Message,
                        DATA = item
                    });
                }
            }
            return results;
        }
    }
}
