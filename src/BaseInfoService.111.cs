/*
 * Assigns open pick details to licensed users by location and messages each assignee, and
 * separately builds billing receivable DTOs for a warehouse. RFPickingMessageProcess walks active
 * licenses, their license details, "PK" task rule details and the rules' filters, and asks
 * GetAuthAreaOrLoc for each user's allowed location codes. GetAuthAreaOrLoc narrows through user
 * areas, area details, zones and locations, then applies RuleFilter. Pick details are then grouped
 * by LOC, handed whole to the first matching user, messaged through AddMessage, and saved once.
 * GetBillingReceivable loads receivables with or without paging and fills in details, invoice
 * statuses, warehouse fields and charge type names.
 */
using SCM.Contract.WMS7.IService.IService;
using SCM.WMS7.Model.Models;
using Quantum.Framework;
using Quantum.Framework.RulesMatching;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx.Interface;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using System;
using System.Linq;
using System.Linq.Dynamic.Core;
using SCM.WMS7.Service.IService;
using System.Linq.Expressions;
using System.Collections.Generic;
using MySqlConnector;
using Quantum.Framework.Core.Uow;
using Newtonsoft.Json;
using Quantum.Framework.WebApp.Wapper;
using Quantum.Framework.Exceptions;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Search;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Enum;
using SCM.Contract.Log.ILogService.Proxy;
using SCM.Contract.WebWork.IService;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Applications.SQL;
using SCM.Contract.Message.IService.Proxy;
using SCM.Message.DTO.Model;
using Quantum.FrameWorkCore.Common;
using System.Dynamic;
using System.Security.Cryptography;
using Microsoft.Extensions.DependencyInjection;
using SCM.Contract.WebWork;
using SCM.RoleManage.DTO;
using SCM.WMS7.Service.Tools;
using RuleSetValue = Quantum.FrameWorkCore.WebUI.RuleSetValue;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        public WebApiResult RFPickingMessageProcess(WHConfigQueryDTO wh)
        {
            // The container comes from the warehouse config passed by reference, and the
            // repository and the unit of work used later are both resolved from it.
            var work = UnityTool.GetUnityContainer(ref wh);

            var crud = work.Resolve<CrudRepositoryBase>();

            // Only licenses with IS_ACTIVE "Y" count; their user IDs restrict the license detail
            // query below.
            var userlistenselist = crud.GetByQuery<user_lisense>(n => n.IS_ACTIVE.Equals("Y"));
            var userIDs = userlistenselist.Select(n => n.USER_ID);

            var listdetail = crud.GetByQuery<user_lisense_detail>(n => userIDs.Contains(n.USER_ID));

            var taskAssignIDS = listdetail.Select(n => n.TASK_ASSIGN_RULE_ID);
            // Only rule details of type "PK" survive, and the ID set is narrowed to them so
            // filters are loaded only for those rules.
            var taskruledetail = crud.GetByQuery<task_assign_rule_detail>(n => taskAssignIDS.Contains(n.TASK_ASSIGN_RULE_ID) && n.TASK_ASSIGN_TYPE.Equals("PK"));

            taskAssignIDS = taskruledetail.Select(n => n.TASK_ASSIGN_RULE_ID);
            var ruleAreaIDs = crud.GetByQuery<task_assign_rule_filter>(n => taskAssignIDS.Contains(n.TASK_ASSIGN_RULE_ID));

            // Maps a user ID to the location codes that user may pick from; a user reached through
            // several rules gets the lists concatenated, so codes can repeat.
            Dictionary<string, List<string>> usefulPickLoc = new Dictionary<string, List<string>>();


            foreach (var taskruledetailitem in taskruledetail)
            {
                // This is an unmaterialized query over listdetail, evaluated by Count() and again
                // by the foreach.
                var detaillist = listdetail.Where(n => n.TASK_ASSIGN_RULE_ID.Equals(taskruledetailitem.TASK_ASSIGN_RULE_ID));

                var typerule = ruleAreaIDs.Where(n => n.TASK_ASSIGN_RULE_ID.Equals(taskruledetailitem.TASK_ASSIGN_RULE_ID)).ToList();

                // Rules that no active license detail refers to add nothing.
                if (detaillist.Count() > 0)
                {
                    foreach (var userlisense in detaillist)
                    {
                        List<string> loclist = GetAuthAreaOrLoc(crud, userlisense, taskruledetailitem, typerule);

                        if (loclist.Count > 0)
                        {
                            var userid = userlisense.USER_ID;

                            if (!usefulPickLoc.Keys.Contains(userid))
                            {
                                usefulPickLoc.Add(userid, loclist);
                            }
                            else
                            {
                                // AddRange grows the list already stored under this key in place,
                                // so the reassignment below stores the same reference.
                                var userloc = usefulPickLoc[userid];
                                userloc.AddRange(loclist);
                                usefulPickLoc[userid] = userloc;
                            }
                        }
                    }
                }
            }

            if (usefulPickLoc.Count > 0)
            {
                // Candidate picks have ORDER_STATUS_SC 10 and IS_ASSIGN "N" and are grouped by
                // LOC, so every pick at one location is assigned as a unit.
                Dictionary<string, List<shipping_pick_detail>> locpickList = crud.GetByQuery<shipping_pick_detail>(n => n.ORDER_STATUS_SC == 10 && n.IS_ASSIGN.Equals("N")).GroupBy(n => n.LOC).ToDictionary(n => n.Key, n => n.ToList());

                var UOW = work.Resolve<UnitOfWork<scmwmsContext>>();

                foreach (var userloc in locpickList)
                {
                    var loc = userloc.Key;
                    // Users are tried in dictionary enumeration order and the break below stops at
                    // the first match, so a location goes to one user only; if users A and B both
                    // list "L1", only the first one enumerated gets its picks.
                    foreach (var usefulpickitem in usefulPickLoc)
                    {
                        if (usefulpickitem.Value.Contains(loc))
                        {
                            // ASSIGN_BY must be set before AddMessage, which addresses each
                            // message to it.
                            userloc.Value.ForEach(n =>
                            {
                                n.ASSIGN_BY = usefulpickitem.Key;
                                n.IS_ASSIGN = "Y";
                                n.ASSIGN_DATE = DateTime.Now;
                            });

                            // Messages are inserted as each location is assigned, before the
                            // single save below runs.
                            AddMessage(userloc.Value);

                            break;
                        }
                    }
                }

                // One SaveChanges covers all locations; it is skipped entirely when no user had
                // any allowed location.
                UOW.DataContext.SaveChanges();
            }

            // The result is "Y" whether or not any pick was assigned.
            return new WebApiResult
            {
                EXEC_RESULT = "Y"
            };
        }

        /// <summary>
        /// Inserts one unread, non-system person message per pick detail, addressed to its
        /// ASSIGN_BY, with content and sender taken from resource keys via C.R.
        /// </summary>
        private void AddMessage(List<shipping_pick_detail> pickdetail)
        {
            foreach (var pickitem in pickdetail)
            {
                person_msg msgmodel = new person_msg()
                {
                    M_TO = pickitem.ASSIGN_BY,
                    IS_SYS = "N",
                    IS_READ = "N",
                    IS_PUSHED = "N",
                    CREATED_DATE = DateTime.Now,
                    MSG_CONTENT = C.R("MessageService_000044！"),
                    M_FROM = C.R("MessageService_000045")
                };

                MsgServiceProxy.GetInstance().InsertPersonMsg(msgmodel, true);
            }
        }

        /// <summary>
        /// Returns the distinct location codes the user may pick from under this rule, or an empty
        /// list as soon as any narrowing step leaves nothing.
        /// </summary>
        private List<string> GetAuthAreaOrLoc(CrudRepositoryBase crud, user_lisense_detail userLisenseDetail, task_assign_rule_detail taskRuleDetail, List<task_assign_rule_filter> taskRuleFilter)
        {
            List<string> loclist = new List<string>();

            SearchParameters sp = new SearchParameters();

            // A page size of 99999 is used to fetch the matching user areas in a single page.
            sp.PageInfo.PageSize = 99999;

            if (!string.IsNullOrEmpty(taskRuleDetail.EXECUTE_AREA))
            {
                // The three conditions share one OrGroup, so AREA_ID may be in the rule's comma
                // list, empty or null; without EXECUTE_AREA no area condition is added.
                sp.QueryModel.Items.Add(new ConditionItem { Field = "AREA_ID", Method = QueryMethod.In, Value = taskRuleDetail.EXECUTE_AREA.Split(','), OrGroup = "AUTH_AREA_AREA_ID" });
                sp.QueryModel.Items.Add(new ConditionItem { Field = "AREA_ID", Method = QueryMethod.Equal, Value = "", OrGroup = "AUTH_AREA_AREA_ID" });
                sp.QueryModel.Items.Add(new ConditionItem { Field = "AREA_ID", Method = QueryMethod.Equal, Value = null, OrGroup = "AUTH_AREA_AREA_ID" });
            }




            IQueryable<user_area> userarea = crud.GetByPage<user_area>(sp, "");
            // If no user area row matches the area condition, no location can qualify.
            if (userarea.ToList().Count == 0)
                return loclist;

            var userID = userLisenseDetail.USER_ID;
            // The paged result covers all users, so it is narrowed here to the license's user.
            var userareaList = userarea.Where(w => w.USER_ID.Equals(userID)).ToList();
            if (userareaList.Count == 0)
                return loclist;

            var areaidList = userareaList.Select(s => s.AREA_ID).Distinct().ToList();

            var areadetailList = crud.GetByQuery<area_detail>(q => areaidList.Contains(q.AREA_ID));

            if (!string.IsNullOrEmpty(taskRuleDetail.EXECUTE_ZONE))
            {
                // A non-empty EXECUTE_ZONE keeps only area details whose ZONE_ID is in that comma
                // list.
                areadetailList = areadetailList.Where(n => taskRuleDetail.EXECUTE_ZONE.Split(',').Contains(n.ZONE_ID)).ToList();
            }

            if (areadetailList.Count == 0)
                return loclist;

            var zoneidlist = areadetailList.Select(s => s.ZONE_ID).Distinct().ToList();

            var loclists = crud.GetByQuery<location>(q => zoneidlist.Contains(q.ZONE_ID));

            if (!string.IsNullOrEmpty(taskRuleDetail.LOC_USAGE))
            {
                // A non-empty LOC_USAGE keeps only locations whose LOC_USAGE_SC is in that comma
                // list.
                loclists = loclists.Where(n => taskRuleDetail.LOC_USAGE.Split(',').Contains(n.LOC_USAGE_SC)).ToList();
            }

            // RuleFilter may replace loclists through the ref parameter.
            RuleFilter(taskRuleFilter, ref loclists);


            if (loclists.Count == 0)
                return loclist;

            loclist = loclists.Select(s => s.LOC).Distinct().ToList();




            return loclist;
        }


        /// <summary>
        /// Only filters with FILTER_TABLE "LOCATION" are used, ordered by SEQ_NO converted to int;
        /// QtRuleSet turns them into a where string that System.Linq.Dynamic.Core evaluates against
        /// location properties, and an empty string leaves the list untouched.
        /// </summary>
        private void RuleFilter(List<task_assign_rule_filter> filterlist, ref List<location> locList)
        {
            var where = filterlist.Where(x => x.FILTER_TABLE == "LOCATION")
                .Select(s => new RuleSetValue
                {
                    SortId = Convert.ToInt32(s.SEQ_NO),
                    FiledValue = s.FILTER_FIELD,
                    Group = s.GROUP,
                    Logic = s.LOGIC,
                    Op = s.OPERATOR,
                    Val = s.FILTER_VALUE
                }).ToList();

            var filter = QtRuleSet.BuildSqlWhereByRule(where, null, null).ToString();
            if (!string.IsNullOrEmpty(filter))
            {
                locList = locList.AsQueryable().Where(filter).ToList();
            }
        }

        /// <summary>
        /// With no pageInfo all matching rows are read; otherwise the page is fetched through a
        /// search with the same two conditions.
        /// </summary>
        public List<BillingReceivableDTO> GetBillingReceivable(WHConfigQueryDTO whconfig, string[] status, PageInfo pageInfo = null)
        {
            var work = UnityTool.GetUnityContainer(ref whconfig);

            // Supplies display names for charge type codes in the detail rows.
            SysCodeSetting chargeTypeSysSetting = new SysCodeSetting(SysCodeSetting.CHARGETYPE, work);

            CrudRepository<billing_receivable> crud = work.CR<CrudRepository<billing_receivable>>();

            SearchMap searchMap = new SearchMap
            {
                From = NamedMethod.ToSlave,
                To = NamedMethod.ToMaster
            };

            List<billing_receivable> rp = null;

            if (pageInfo == null)
            {
                // Status strings are converted to decimal for this path, so a non-numeric value
                // makes Convert.ToDecimal throw a FormatException.
                var statusValues = status.Select(n => Convert.ToDecimal(n)).ToArray();
                rp = crud.GetByQuery(n => statusValues.Contains(n.STATUS) && n.IS_EDI_SYNC_OMS == "N");
            }
            else
            {
                // The paged path passes the status strings unconverted to an In condition.
                List<ConditionItem> conditionItems = new List<ConditionItem>()
                {
                     new ConditionItem(nameof(billing_receivable.STATUS), QueryMethod.In, status),
                     new ConditionItem(nameof(billing_receivable.IS_EDI_SYNC_OMS),QueryMethod.Equal, "N")
                };

                SearchParameters searchParameters = new SearchParameters() { PageInfo = pageInfo, QueryModel = new QueryModel { Items = conditionItems } };
                rp = crud.GetByPage(searchParameters, "").ToList();
            }

            // The subquery is keyed by RECEIVABLE_ID so the included child rows attach to their
            // parent DTOs.
            SubquerySearch<billing_receivable, BillingReceivableDTO> subquery = new SubquerySearch<billing_receivable, BillingReceivableDTO>(work, rp, nameof(billing_receivable.RECEIVABLE_ID), searchMap);

            List<BillingReceivableDTO> dtoList = null;

            // Includes run only when receivables were found; otherwise an empty list is returned,
            // never null.
            if (rp.Count > 0)
            {
                // Invoice status rows are matched on INVOICE_ID and restricted to the receivable
                // invoice type.
                dtoList = subquery.Include<billing_receivable_detail, BillingReceivableDetailDTO>()
                                 .Include<billing_invoice_status, BillingReceivableStatusDTO>("INVOICE_ID", n => n.INVOICE_TYPE == SCM.WMS7.DTO.Enum.InvoiceType.Receivable)
                                 .Dtos;

                dtoList.ForEach(n =>
                {
                    // Warehouse identity comes from the request config, and ReceivableFrom is
                    // always "WMS".
                    n.WhId = whconfig.WH_ID;
                    n.WhName = whconfig.WH_NAME;
                    n.DomainName = whconfig.DOMAIN_NAME;
                    n.ReceivableFrom = "WMS";

                    if (n.DetailList != null && n.DetailList.Count > 0)
                    {
                        n.DetailList.ForEach(d =>
                        {
                            d.ChargeTypeName = chargeTypeSysSetting.GetDetailName(d.ChargeTypeSc);
                        });
                    }

                    if (n.StatusList != null && n.StatusList.Count > 0)
                    {
                        n.StatusList.ForEach(s =>
                        {
                            // A status row with no ExecuteDate is reported as New; any date makes
                            // it Complete.
                            s.ProcessStatus = s.ExecuteDate == null ? ProcessStatus.New : ProcessStatus.Complete;                           
                        });
                    }
                });
            }
            else
            {
                dtoList = new List<BillingReceivableDTO>();
            }

            return dtoList;
        }

    }
}
