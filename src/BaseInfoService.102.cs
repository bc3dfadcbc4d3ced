/*
 * Copies warehouse configuration rows from a source warehouse database to a target one, one page
 * of parent rows per call. Each method opens a child container for each warehouse and reads one
 * page of parent rows in key order. It collects their ids and reads every row in three related
 * tables whose key is in that id set. It then maps each row onto a new entity, inserts it on the
 * target side and commits the target unit of work. Each call returns one CopyResult holding the
 * parent-row count and a Y/N flag. A caught exception becomes an N result instead of propagating.
 */
using Dapper;
using Microsoft.EntityFrameworkCore;
using MySqlConnector;
using Newtonsoft.Json;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EditableDataRow;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Log.UserLog;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.BaseInfo;
using SCM.WMS7.DTO.Header;
using SCM.WMS7.DTO.Item;
using SCM.WMS7.DTO.ItemVendor;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.WhService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService
    {
        #region 复制导入设定数据相关
        /// <summary>
        /// 复制导入设定数据
        /// </summary>
        private List<CopyResult> SaveCopyImport(WHConfigQueryDTO fromwh, WHConfigQueryDTO towh, int PageSize, int PageIndex, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            // Sets the caller's user and session before any container is created or repository
            // resolved. Every later step, including AutoFillModelData, runs after this call.
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            var list = new List<CopyResult>();
            // fromwh is passed by ref, so the helper may replace or fill in the DTO. towh is
            // passed the same way, and its WH_GID is read later for the copied rows.
            using (var fromUnity = UnityTool.GetCreateChildContainer(ref fromwh))
            {
                // If the work context is not an IWmsWorkContext, the as cast yields null and the
                // Resolve below throws. That throw happens outside the try block, so it reaches
                // the caller instead of becoming a CopyResult.
                var fromWMSContext =  (fromUnity.WorkContext as IWmsWorkContext);
                var fromServiceImport = fromWMSContext.Resolve<CrudRepository<import>>();
                var fromServiceImportData = fromWMSContext.Resolve<CrudRepository<import_data>>();
                var fromServiceImportSetting = fromWMSContext.Resolve<CrudRepository<import_setting>>();
                var fromServiceImportSettingDetail = fromWMSContext.Resolve<CrudRepository<import_setting_detail>>();
                var fromuow = fromWMSContext.Resolve<UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>>();


                // The target container is nested inside the source one, so both contexts stay open
                // for the whole copy. On exit the target is disposed first.
                using (var toUnity = UnityTool.GetCreateChildContainer(ref towh))
                {
                    var toWMSContext = (toUnity.WorkContext as IWmsWorkContext);
                    var toServiceImport = toWMSContext.Resolve<CrudRepository<import>>();
                    var toServiceImportData = toWMSContext.Resolve<CrudRepository<import_data>>();
                    var toServiceImportSetting = toWMSContext.Resolve<CrudRepository<import_setting>>();
                    var toServiceImportSettingDetail = toWMSContext.Resolve<CrudRepository<import_setting_detail>>();
                    // Only the target unit of work is committed. The source side is read but never
                    // written.
                    var touow = toWMSContext.Resolve<UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>>();

                    // count is declared outside the try block so the catch branch can report it.
                    // It stays 0 if the first read throws. Otherwise it holds the parent-row count
                    // for this page.
                    int count = 0;
                    try
                    {
                        // Ordering by IMPORT_SETTING_ID makes PageIndex select a slice in key
                        // order. For example, PageSize 100 with successive PageIndex values walks
                        // the import rows 100 at a time.
                        var sp = new SearchParameters
                        {
                            PageInfo = { SortField = "IMPORT_SETTING_ID", PageSize = PageSize, CurrentPage = PageIndex }
                        };
                        var fromimportList = fromServiceImport.GetByPage(sp).ToList();
                        // These ids are the only link to the child tables below. Duplicates are
                        // dropped so the In filter receives each key once.
                        var ids = fromimportList.Select(s => s.IMPORT_SETTING_ID).Distinct().ToArray();
                        // COPY_COUNT covers only import rows on this page. It does not count rows
                        // copied into the three child tables.
                        count = fromimportList.Count;
                        foreach (var data in fromimportList)
                        {
                            // MapData fills a fresh entity, and AutoFillModelData then applies its
                            // values. WH_ID is assigned last, so the target warehouse id overrides
                            // anything copied from the source or filled in.
                            var newData = CommonMethod.MapData(data, new import());
                            AutoFillModelData(newData);
                            newData.WH_ID = towh.WH_GID;
                            toServiceImport.Insert(newData);
                        }
                        // Child rows for one page are read per table with no practical row limit.
                        var sp2 = new SearchParameters()
                        {
                            PageInfo = { PageSize = int.MaxValue }
                        };
                        // For example, if the page held IMPORT_SETTING_ID 5 and 7, only
                        // import_data rows with 5 or 7 are read. Children of other pages wait for
                        // their own call.
                        sp2.QueryModel.Items.Add(new ConditionItem()
                        {
                            Field = "IMPORT_SETTING_ID",
                            Method = QueryMethod.In,
                            Value = ids
                        });
                        // Each child row gets the same map, fill and WH_ID override as its parent
                        // row.
                        foreach (var data in fromServiceImportData.GetByPage(sp2).ToList())
                        {
                            var newData = CommonMethod.MapData(data, new import_data());
                            AutoFillModelData(newData);
                            newData.WH_ID = towh.WH_GID;
                            toServiceImportData.Insert(newData);

                        }
                        var sp3 = new SearchParameters()
                        {
                            PageInfo = { PageSize = int.MaxValue }
                        };
                        sp3.QueryModel.Items.Add(new ConditionItem()
                        {
                            Field = "IMPORT_SETTING_ID",
                            Method = QueryMethod.In,
                            Value = ids
                        });
                        // The same id filter selects the import_setting rows belonging to this
                        // page's imports.
                        foreach (var data in fromServiceImportSetting.GetByPage(sp3).ToList())
                        {
                            var newData = CommonMethod.MapData(data, new import_setting());
                            AutoFillModelData(newData);
                            newData.WH_ID = towh.WH_GID;
                            toServiceImportSetting.Insert(newData);
                        }

                        var sp4 = new SearchParameters()
                        {
                            PageInfo = { PageSize = int.MaxValue }
                        };
                        sp4.QueryModel.Items.Add(new ConditionItem()
                        {
                            Field = "IMPORT_SETTING_ID",
                            Method = QueryMethod.In,
                            Value = ids
                        });
                        // The import_setting_detail rows for this page are copied last, just
                        // before the commit.
                        foreach (var data in fromServiceImportSettingDetail.GetByPage(sp4).ToList())
                        {
                            var newData = CommonMethod.MapData(data, new import_setting_detail());
                            AutoFillModelData(newData);
                            newData.WH_ID = towh.WH_GID;
                            toServiceImportSettingDetail.Insert(newData);
                        }
                        // 事务提交
                        touow.Commit();
                        // This Y result is added only after Commit returns, so it means the commit
                        // completed for the whole page.
                        list.Add(new CopyResult()
                        {
                            TO_TABLE_NAME = "IMPORT",
                            COPY_COUNT = count,
                            IS_OK = "Y",
                            ERROR_MSG = ""
                        });


                    }
                    catch (Exception ex)
                    {
                        // A failure in any read, map, insert or the commit lands here. Commit is
                        // skipped whenever the failure comes before it. The message comes from
                        // resource BaseInfoService_000171 with the exception text as its argument.
                        list.Add(new CopyResult()
                        {
                            TO_TABLE_NAME = "IMPORT",
                            COPY_COUNT = count,
                            IS_OK = "N",
                            ERROR_MSG = string.Format(C.R("BaseInfoService_000171"), ex.Message)
                        });
                    }
                }

            }
            // When this line is reached, the list holds exactly one entry, either Y or N.
            return list;
        }

        #endregion
        #region 复制隔离数据相关

        /// <summary>
        /// Follows the same page-then-children pattern for data_insulate, keyed by DI_ID, with
        /// rule, role and user child tables. Unlike the import copy, no WH_ID is assigned to any
        /// copied row.
        /// </summary>
        private List<CopyResult> SaveCopyDataInsulate(WHConfigQueryDTO fromwh, WHConfigQueryDTO towh, int PageSize, int PageIndex, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            // User and session are set before the containers are created, as in the import copy.
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            var list = new List<CopyResult>();
            using (var fromUnity = UnityTool.GetCreateChildContainer(ref fromwh))
            {
                var fromWMSContext =  (fromUnity.WorkContext as IWmsWorkContext);
                var fromServiceDataInsulate = fromWMSContext.Resolve<CrudRepository<data_insulate>>();
                var fromServiceDataInsulateRule = fromWMSContext.Resolve<CrudRepository<data_insulate_rule>>();
                var fromServiceDataInsulateRole = fromWMSContext.Resolve<CrudRepository<data_insulate_role>>();
                var fromServiceDataInsulateUser = fromWMSContext.Resolve<CrudRepository<data_insulate_user>>();
                var fromuow = fromWMSContext.Resolve<UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>>();


                // The target container is nested inside the source one, so both stay open until
                // the copy ends.
                using (var toUnity = UnityTool.GetCreateChildContainer(ref towh))
                {
                    var toWMSContext =  (toUnity.WorkContext as IWmsWorkContext);
                    var toServiceDataInsulate = toWMSContext.Resolve<CrudRepository<data_insulate>>();
                    var toServiceDataInsulateRule = toWMSContext.Resolve<CrudRepository<data_insulate_rule>>();
                    var toServiceDataInsulateRole = toWMSContext.Resolve<CrudRepository<data_insulate_role>>();
                    var toServiceDataInsulateUser = toWMSContext.Resolve<CrudRepository<data_insulate_user>>();
                    var touow = toWMSContext.Resolve<UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>>();

                    // count is declared outside the try block so the catch branch can report the
                    // page's parent-row count. It stays 0 if the first read fails.
                    int count = 0;
                    try
                    {
                        // Sorting by DI_ID ties each PageIndex to a slice of data_insulate rows in
                        // key order.
                        var sp = new SearchParameters
                        {
                            PageInfo = { SortField = "DI_ID", PageSize = PageSize, CurrentPage = PageIndex }
                        };
                        var fromdiList = fromServiceDataInsulate.GetByPage(sp).ToList();
                        // The distinct DI_ID values from this page filter all three child tables
                        // below.
                        var ids = fromdiList.Select(s => s.DI_ID).Distinct().ToArray();
                        count = fromdiList.Count;
                        foreach (var data in fromdiList)
                        {
                            // Copied rows keep the source field values except those
                            // AutoFillModelData sets. No warehouse id is overwritten here.
                            var newData = CommonMethod.MapData(data, new data_insulate());
                            AutoFillModelData(newData);
                            toServiceDataInsulate.Insert(newData);
                        }
                        // Child rows per table are read for one page with no practical row limit.
                        var sp2 = new SearchParameters()
                        {
                            PageInfo = { PageSize = int.MaxValue }
                        };
                        // For example, a page with DI_ID 3 and 9 copies only rule, role and user
                        // rows for 3 and 9.
                        sp2.QueryModel.Items.Add(new ConditionItem()
                        {
                            Field = "DI_ID",
                            Method = QueryMethod.In,
                            Value = ids
                        });
                        foreach (var data in fromServiceDataInsulateRule.GetByPage(sp2).ToList())
                        {
                            var newData = CommonMethod.MapData(data, new data_insulate_rule());
                            AutoFillModelData(newData);
                            toServiceDataInsulateRule.Insert(newData);

                        }
                        var sp3 = new SearchParameters()
                        {
                            PageInfo = { PageSize = int.MaxValue }
                        };
                        sp3.QueryModel.Items.Add(new ConditionItem()
                        {
                            Field = "DI_ID",
                            Method = QueryMethod.In,
                            Value = ids
                        });
                        // Role rows are mapped, filled and inserted the same way as rule rows.
                        foreach (var data in fromServiceDataInsulateRole.GetByPage(sp3).ToList())
                        {
                            var newData = CommonMethod.MapData(data, new data_insulate_role());
                            AutoFillModelData(newData);
                            toServiceDataInsulateRole.Insert(newData);
                        }

                        var sp4 = new SearchParameters()
                        {
                            PageInfo = { PageSize = int.MaxValue }
                        };
                        sp4.QueryModel.Items.Add(new ConditionItem()
                        {
                            Field = "DI_ID",
                            Method = QueryMethod.In,
                            Value = ids
                        });
                        // User rows are copied last, before the single commit on the target unit
                        // of work.
                        foreach (var data in fromServiceDataInsulateUser.GetByPage(sp4).ToList())
                        {
                            var newData = CommonMethod.MapData(data, new data_insulate_user());
                            AutoFillModelData(newData);
                            toServiceDataInsulateUser.Insert(newData);
                        }
                        // 事务提交
                        touow.Commit();
                        // The Y result is recorded only after the commit succeeds. COPY_COUNT
                        // counts data_insulate rows, not child rows.
                        list.Add(new CopyResult()
                        {
                            TO_TABLE_NAME = "DATA_INSULATE",
                            COPY_COUNT = count,
                            IS_OK = "Y",
                            ERROR_MSG = ""
                        });


                    }
                    catch (Exception ex)
                    {
                        // This failure message uses resource BaseInfoService_000173 and reports
                        // whatever count was reached before the exception.
                        list.Add(new CopyResult()
                        {
                            TO_TABLE_NAME = "DATA_INSULATE",
                            COPY_COUNT = count,
                            IS_OK = "N",
                            ERROR_MSG = string.Format(C.R("BaseInfoService_000173"), ex.Message)
                        });
                    }
                }

            }
            // Returns the single-entry result list to the caller.
            return list;
        }

        #endregion
    }
}
