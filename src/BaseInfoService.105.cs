/*
 * Copies one page of warehouse configuration rows from a source warehouse to a target warehouse:
 * QC rules with their detail rows, inbound validation rules, and putaway strategies with their
 * detail, sort and SQL rows. Each method first sets the logical login user, then opens a child
 * container scope for each warehouse DTO and resolves repositories and a unit of work from each
 * scope's work context. It reads one page of parent rows from the source, ordered by id, and maps
 * each row into a new entity. It runs AutoFillModelData on that entity, sets WH_ID to the target's
 * WH_GID where the code assigns it, and inserts the entity through the target repository. Next it
 * reads every child row whose parent id is in that page and copies those rows the same way. A
 * single Commit on the target unit of work saves the inserts, and both scopes are disposed in
 * finally.
 */
using Dapper;
using Newtonsoft.Json;
using Panda.DynamicWebApi.Attributes;
using Quantum.FrameWork.CommonPublicCore.XmlDocumentHelper;
using Quantum.FrameWork.Reflection;
using Quantum.FrameWork.WebApp;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Configration;
using SCM.Contract.RoleManage;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.BasicData;
using SCM.WMS7.DTO.Consts;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common7;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 仓库信息配置-基础信息配置
    /// </summary>
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// Copies one page of QC rules and their detail rows. With PageSize 100 and PageIndex 2,
        /// the source rules are sorted by QC_RULE_ID and the second block of 100 is read, with
        /// CurrentPage counting from 1 as the detail query's use of 1 for the first page shows.
        /// </summary>
        private List<CopyResult> SaveCopyQcRule(WHConfigQueryDTO fromwh, WHConfigQueryDTO towh, int PageSize, int PageIndex, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            // 设置当前线程的登录用户
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            // 返回
            var result = new List<CopyResult>();
            // 创建子容器作用域
            var scopeFrom = UnityTool.GetCreateChildContainer(ref fromwh);
            // The DTO is passed by reference, so the helper may replace fromwh; the scope and
            // everything resolved from it belong to the source warehouse.
            var wmscompanyFrom = scopeFrom.WorkContext as IWmsWorkContext;
            var qc_ruleRepFrom = wmscompanyFrom.Resolve<CrudRepository<qc_rule>>();
            var qc_rule_detailRepFrom = wmscompanyFrom.Resolve<CrudRepository<qc_rule_detail>>();
            var uowFrom = wmscompanyFrom.Resolve<UnitOfWork<scmwmsContext>>();
            // 创建子容器作用域
            var scopeTo = UnityTool.GetCreateChildContainer(ref towh);
            var wmscompanyTo = scopeTo.WorkContext as IWmsWorkContext;
            var qc_ruleRepTo = wmscompanyTo.Resolve<CrudRepository<qc_rule>>();
            var qc_rule_detailRepTo = wmscompanyTo.Resolve<CrudRepository<qc_rule_detail>>();
            // Inserts through the target repositories wait on this unit of work and are saved only
            // when it is committed after all rows are added.
            var uowTo = wmscompanyTo.Resolve<UnitOfWork<scmwmsContext>>();
            // Declared outside the try so the catch can report how many parent rows were read
            // before a failure; it stays 0 if the page read itself throws.
            var itemCount = 0;
            try
            {
                var searchForm = new SearchParameters();
                // A fixed sort field keeps the order stable, so successive PageIndex values
                // neither overlap nor skip rules.
                searchForm.PageInfo.SortField = "QC_RULE_ID";
                searchForm.PageInfo.PageSize = PageSize;
                searchForm.PageInfo.CurrentPage = PageIndex;
                var qc_ruleListFrom = qc_ruleRepFrom.GetByPage(searchForm).ToList();
                // The ids are taken from this page only, so the detail query below copies just the
                // children of these rules; children of other rules are copied when their own page
                // is processed.
                string[] qc_ruleIds = qc_ruleListFrom.Select(s => s.QC_RULE_ID).ToArray();
                // COPY_COUNT reports parent rules only; detail rows are not counted.
                itemCount = qc_ruleListFrom.Count;
                foreach (var cr in qc_ruleListFrom)
                {
                    //保存
                    var qc_ruleModel = CommonMethod.MapData<qc_rule, qc_rule>(cr, new qc_rule());
                    this.AutoFillModelData(qc_ruleModel);
                    // WH_ID is assigned after AutoFillModelData, so the target warehouse id is the
                    // value that gets inserted.
                    qc_ruleModel.WH_ID = towh.WH_GID;
                    qc_ruleRepTo.Insert(qc_ruleModel);

                }
                // PageSize int.MaxValue on page 1 makes the detail read return every matching row
                // at once instead of one page.
                var detailSearchForm = new SearchParameters()
                {
                    PageInfo = { PageSize = int.MaxValue, CurrentPage = 1 }
                };
                // Details are filtered to this page's rule ids and are all read in one page.
                detailSearchForm.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "QC_RULE_ID",
                    Method = QueryMethod.In,
                    Value = qc_ruleIds,
                });

                var qc_rule_detailListFrom = qc_rule_detailRepFrom.GetByPage(detailSearchForm).ToList();
                foreach (var cr in qc_rule_detailListFrom)
                {
                    //保存
                    var qc_rule_detailModel = CommonMethod.MapData<qc_rule_detail, qc_rule_detail>(cr, new qc_rule_detail());
                    this.AutoFillModelData(qc_rule_detailModel);
                    // Detail rows are moved to the target warehouse just like their parent rules.
                    qc_rule_detailModel.WH_ID = towh.WH_GID;
                    qc_rule_detailRepTo.Insert(qc_rule_detailModel);
                }

                //提交事务
                uowTo.Commit();

                // The success entry carries the parent count and an empty error message.
                result.Add(new CopyResult()
                {
                    TO_TABLE_NAME = "QC_RULE",
                    COPY_COUNT = itemCount,
                    IS_OK = "Y",
                    ERROR_MSG = ""
                });

            }
            catch (Exception e)
            {
                // Any exception thrown by the reads, inserts or Commit becomes an "N" entry whose
                // message is the resource text formatted with the exception message. Nothing is
                // rethrown, so the caller learns of the failure only through IS_OK.
                result.Add(new CopyResult()
                {
                    TO_TABLE_NAME = "QC_RULE",
                    COPY_COUNT = itemCount,
                    IS_OK = "N",
                    ERROR_MSG = string.Format(C.R("BaseInfoService_000177"), e.Message)
                });
            }
            finally
            {
                // Both scopes are released on success and on failure, after Commit has run or been
                // skipped.
                scopeFrom.Dispose();
                scopeTo.Dispose();
            }

            // Once the try block is entered, the list holds exactly one entry; exceptions thrown
            // before the try still propagate to the caller.
            return result;
        }
        /// <summary>
        /// Copies one page of inbound validation rules. It follows the same steps as the QC rule
        /// copy, but has no child table, so no id list is collected.
        /// </summary>
        private List<CopyResult> SaveCopyValidationInRule(WHConfigQueryDTO fromwh, WHConfigQueryDTO towh, int PageSize, int PageIndex, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            // 设置当前线程的登录用户
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            // 返回
            var result = new List<CopyResult>();
            // 创建子容器作用域
            var scopeFrom = UnityTool.GetCreateChildContainer(ref fromwh);
            var wmscompanyFrom = scopeFrom.WorkContext as IWmsWorkContext;
            var validation_in_ruleRepFrom = wmscompanyFrom.Resolve<CrudRepository<validation_in_rule>>();
            var uowFrom = wmscompanyFrom.Resolve<UnitOfWork<scmwmsContext>>();
            // 创建子容器作用域
            var scopeTo = UnityTool.GetCreateChildContainer(ref towh);
            var wmscompanyTo = scopeTo.WorkContext as IWmsWorkContext;
            var validation_in_ruleRepTo = wmscompanyTo.Resolve<CrudRepository<validation_in_rule>>();
            var uowTo = wmscompanyTo.Resolve<UnitOfWork<scmwmsContext>>();
            var itemCount = 0;
            try
            {

                var searchForm = new SearchParameters();
                // Sorting by VALIDATION_IN_RULE_ID keeps paging deterministic across calls.
                searchForm.PageInfo.SortField = "VALIDATION_IN_RULE_ID";
                searchForm.PageInfo.PageSize = PageSize;
                searchForm.PageInfo.CurrentPage = PageIndex;
                var validation_in_ruleListFrom = validation_in_ruleRepFrom.GetByPage(searchForm).ToList();
                // The count is taken before inserting, so a failed insert still reports the size
                // of the page that was read.
                itemCount = validation_in_ruleListFrom.Count;

                foreach (var cr in validation_in_ruleListFrom)
                {
                    //保存
                    var validation_in_ruleModel = CommonMethod.MapData<validation_in_rule, validation_in_rule>(cr, new validation_in_rule());
                    this.AutoFillModelData(validation_in_ruleModel);
                    // Each copied rule is moved to the target warehouse by overwriting WH_ID with
                    // towh.WH_GID.
                    validation_in_ruleModel.WH_ID = towh.WH_GID;
                    validation_in_ruleRepTo.Insert(validation_in_ruleModel);

                }

                //提交事务
                uowTo.Commit();

                // The success entry is added only after Commit returns without error.
                result.Add(new CopyResult()
                {
                    TO_TABLE_NAME = "VALIDATION_IN_RULE",
                    COPY_COUNT = itemCount,
                    IS_OK = "Y",
                    ERROR_MSG = ""
                });

            }
            catch (Exception e)
            {
                // Failures are reported under the VALIDATION_IN_RULE name with their own resource
                // message, not rethrown.
                result.Add(new CopyResult()
                {
                    TO_TABLE_NAME = "VALIDATION_IN_RULE",
                    COPY_COUNT = itemCount,
                    IS_OK = "N",
                    ERROR_MSG = string.Format(C.R("BaseInfoService_000178"), e.Message)
                });
            }
            finally
            {
                // Both scopes are disposed whether the copy succeeded or not.
                scopeFrom.Dispose();
                scopeTo.Dispose();
            }

            return result;
        }
        /// <summary>
        /// Copies one page of putaway strategies along with their detail, sort and SQL rows. All
        /// three child tables are filtered by the same list of strategy ids.
        /// </summary>
        private List<CopyResult> SaveCopyPutawayStrategy(WHConfigQueryDTO fromwh, WHConfigQueryDTO towh, int PageSize, int PageIndex, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            // 设置当前线程的登录用户
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            // 返回
            var result = new List<CopyResult>();
            // 创建子容器作用域
            var scopeFrom = UnityTool.GetCreateChildContainer(ref fromwh);
            var wmscompanyFrom = scopeFrom.WorkContext as IWmsWorkContext;
            var putaway_strategyRepFrom = wmscompanyFrom.Resolve<CrudRepository<putaway_strategy>>();
            var putaway_strategy_detailRepFrom = wmscompanyFrom.Resolve<CrudRepository<putaway_strategy_detail>>();
            var putaway_strategy_sortRepFrom = wmscompanyFrom.Resolve<CrudRepository<putaway_strategy_sort>>();
            var putaway_strategy_sqlRepFrom = wmscompanyFrom.Resolve<CrudRepository<putaway_strategy_sql>>();
            var uowFrom = wmscompanyFrom.Resolve<UnitOfWork<scmwmsContext>>();
            // 创建子容器作用域
            var scopeTo = UnityTool.GetCreateChildContainer(ref towh);
            var wmscompanyTo = scopeTo.WorkContext as IWmsWorkContext;
            var putaway_strategyRepTo = wmscompanyTo.Resolve<CrudRepository<putaway_strategy>>();
            var putaway_strategy_detailRepTo = wmscompanyTo.Resolve<CrudRepository<putaway_strategy_detail>>();
            var putaway_strategy_sortRepTo = wmscompanyTo.Resolve<CrudRepository<putaway_strategy_sort>>();
            var putaway_strategy_sqlRepTo = wmscompanyTo.Resolve<CrudRepository<putaway_strategy_sql>>();
            // A single target unit of work covers the strategy table and all three child tables.
            var uowTo = wmscompanyTo.Resolve<UnitOfWork<scmwmsContext>>();
            var itemCount = 0;
            try
            {
                var searchForm = new SearchParameters();
                searchForm.PageInfo.SortField = "PUTAWAY_STRATEGY_ID";
                searchForm.PageInfo.PageSize = PageSize;
                searchForm.PageInfo.CurrentPage = PageIndex;
                var putaway_strategyListFrom = putaway_strategyRepFrom.GetByPage(searchForm).ToList();
                // This id list limits all three child queries to the strategies on the current
                // page.
                string[] putaway_strategyIds = putaway_strategyListFrom.Select(s => s.PUTAWAY_STRATEGY_ID).ToArray();
                // Only strategies are counted; rows in the child tables do not add to COPY_COUNT.
                itemCount = putaway_strategyListFrom.Count;
                foreach (var cr in putaway_strategyListFrom)
                {
                    //保存
                    var putaway_strategyModel = CommonMethod.MapData<putaway_strategy, putaway_strategy>(cr, new putaway_strategy());
                    // AutoFillModelData runs before WH_ID is set, so the warehouse id assigned on
                    // the next line is the one that stays.
                    this.AutoFillModelData(putaway_strategyModel);
                    putaway_strategyModel.WH_ID = towh.WH_GID;
                    putaway_strategyRepTo.Insert(putaway_strategyModel);

                }

                // Child rows are filtered by this page's strategy ids and are all read in one page.
                var putaway_strategy_detailListFrom = putaway_strategy_detailRepFrom.GetByPage(new SearchParameters()
                {
                    PageInfo = { PageSize = int.MaxValue, CurrentPage = 1 },
                    QueryModel =
                {
                    Items =
                    {
                        new ConditionItem()
                        {
                            // An In condition on PUTAWAY_STRATEGY_ID with one unbounded page
                            // returns all detail rows for this page's strategies.
                            Field = "PUTAWAY_STRATEGY_ID",
                            Method = QueryMethod.In,
                            Value = putaway_strategyIds,
                        }
                    }
                }
                }).ToList();

                foreach (var cr in putaway_strategy_detailListFrom)
                {
                    //保存
                    var putaway_strategy_detailModel = CommonMethod.MapData<putaway_strategy_detail, putaway_strategy_detail>(cr, new putaway_strategy_detail());
                    this.AutoFillModelData(putaway_strategy_detailModel);
                    // Detail rows are given the target warehouse id like their parent strategies.
                    putaway_strategy_detailModel.WH_ID = towh.WH_GID;
                    putaway_strategy_detailRepTo.Insert(putaway_strategy_detailModel);
                }


                // Sort rows are filtered by the same strategy ids and are read in one unbounded
                // page.
                var putaway_strategy_sortList = putaway_strategy_sortRepFrom.GetByPage(new SearchParameters()
                {
                    PageInfo = { PageSize = int.MaxValue, CurrentPage = 1 },
                    QueryModel =
                {
                    Items =
                    {
                        new ConditionItem()
                        {
                            Field = "PUTAWAY_STRATEGY_ID",
                            Method = QueryMethod.In,
                            Value = putaway_strategyIds,
                        },

                    }
                }
                }).ToList();

                foreach (var cr in putaway_strategy_sortList)
                {
                    //保存
                    var putaway_strategy_sortModel =
                        CommonMethod.MapData<putaway_strategy_sort, putaway_strategy_sort>(cr, new putaway_strategy_sort());
                    this.AutoFillModelData(putaway_strategy_sortModel);
                    // Sort rows are inserted with their mapped and auto-filled values; no WH_ID is
                    // assigned to them.
                    putaway_strategy_sortRepTo.Insert(putaway_strategy_sortModel);
                }


                // SQL rows use the same id filter and single unbounded page as the other child
                // tables.
                var putaway_strategy_sqlListFrom = putaway_strategy_sqlRepFrom.GetByPage(new SearchParameters()
                {
                    PageInfo = { PageSize = int.MaxValue, CurrentPage = 1 },
                    QueryModel =
                {
                    Items =
                    {
                        new ConditionItem()
                        {
                            Field = "PUTAWAY_STRATEGY_ID",
                            Method = QueryMethod.In,
                            Value = putaway_strategyIds,
                        },

                    }
                }
                }).ToList();

                foreach (var cr in putaway_strategy_sqlListFrom)
                {
                    //保存
                    var putaway_strategy_sqlModel =
                        CommonMethod.MapData<putaway_strategy_sql, putaway_strategy_sql>(cr, new putaway_strategy_sql());
                    this.AutoFillModelData(putaway_strategy_sqlModel);
                    // SQL rows, like sort rows, get no WH_ID assignment before they are inserted.
                    putaway_strategy_sqlRepTo.Insert(putaway_strategy_sqlModel);
                }

                //提交事务
                uowTo.Commit();

                // The success entry is reported under PUTAWAY_STRATEGY only, with the parent
                // count.
                result.Add(new CopyResult()
                {
                    TO_TABLE_NAME = "PUTAWAY_STRATEGY",
                    COPY_COUNT = itemCount,
                    IS_OK = "Y",
                    ERROR_MSG = ""
                });

            }
            catch (Exception e)
            {
                // Any exception from the four tables produces one "N" entry under PUTAWAY_STRATEGY
                // with its own resource message.
                result.Add(new CopyResult()
                {
                    TO_TABLE_NAME = "PUTAWAY_STRATEGY",
                    COPY_COUNT = itemCount,
                    IS_OK = "N",
                    ERROR_MSG = string.Format(C.R("BaseInfoService_000179"), e.Message)
                });
            }
            finally
            {
                // Both scopes are disposed in finally, after Commit has run or been skipped.
                scopeFrom.Dispose();
                scopeTo.Dispose();
            }

            return result;
        }
    }

}
