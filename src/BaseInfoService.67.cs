/*
 * Copies one base-information table, chosen by name, from a source warehouse configuration to a
 * target one. For each named table, CopyData first counts the source rows with a one-row paged
 * query. It then empties the matching target table through a Clear*Data helper, and returns a
 * single failed CopyResult if that helper reports any text. Otherwise it passes a four-item object
 * list (source, target, count or count map, and a key) to a per-table Copy* method. CopyOwner
 * shows how such a method splits the count into pages and collects one CopyResult per page from
 * SaveCopyOwner through MultiTaskFactory. Names not listed in the switch go to a WHSetting object
 * built by WHSettingFactory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.Contract.WMS7.IService;
using Quantum.Framework;
using Quantum.FrameWorkCore.MobileDC;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameworkCore;
using System.ComponentModel.DataAnnotations;
using System.Resources;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Page;
using SCM.WMS7.DTO.BaseInfo;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.IPage;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.UserSession;
using Quantum.Applications;
using SCM.WMS7.Service.base_info.owner;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.Model;
using SCM.Contract.Mobile;
using Quantum.FrameWorkCore.Utils;
using SCM.WMS7.DTO.Excel;
using Quantum.FrameWorkCore.Excel;
using Quantum.FrameWorkCore.File;
using Quantum.FrameWorkCore.Print;
using SCM.Contract.WebWork.IService;
using SCM.Contract.Log;
using SCM.WMS7.Service.Tools;
using SCM.Contract.Common;
using Dapper;
using MySqlConnector;
using AutoMapper;
using System.Web;
using SCM.WMS7.Service.Extensions;
using Quantum.Framework.Redis;
using Quantum.Framework.Redis.Provider;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Common;
using SCM.RoleManage.DTO;
using System.Collections.Concurrent;
using SCM.Contract.WebApi;
using SCM.Contract.WebWork;
using Quantum.FrameworkCore.ConfigFileManager;
using Panda.DynamicWebApi.Attributes;
using SCM.Contract.Common.Excel;
using SCM.WMS7.Service.Tools.Excel;
using SCM.WMS7.Service.Extensions.Logging;
using Microsoft.Extensions.Logging;
using SCM.WMS7.Service.Common.Factory;
using SCM.WMS7.Service.Common.WHSetting;
using Quantum.Framework.WMQ;
using SCM.WMS7.DTO.Other;
using SCM.Contract.Basic;
using SCM.WMS7.Service.Common.Cache;
using SCM.CS.Mapper.Page;
using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        #region 货主信息 OK


        #endregion

        #region 数据转移






        /// <summary>
        /// 数据拷贝
        /// </summary>
        /// <param name="fromwh"></param>
        /// <param name="towh"></param>
        /// <param name="tablename"></param>
        /// <returns></returns>
        public List<CopyResult> CopyData(WHConfigQueryDTO fromwh, WHConfigQueryDTO towh, string tablename)
        {
            // Holds the source row count that is passed on to the Copy* method. Each named case
            // overwrites it before use. The default branch leaves it at zero and does not read it.
            int totalCount = 0;
            // The container is built from the source warehouse settings, so every repository
            // resolved from it below reads from the source. The Clear*Data calls take the target
            // settings directly instead. fromwh is passed by ref and the same variable is later
            // put into the argument list, so the Copy* methods see whatever state it holds after
            // this call.
            IWmsWorkContext unity = UnityTool.GetUnityContainer(ref fromwh);
            // tablename must match one of these upper-case literals exactly to reach a built-in
            // copy path. The comparison is case-sensitive, so any other spelling falls to the
            // default branch.
            switch (tablename)
            {
                case "OWNER":
                    {
                        // No filter is set, so the count read below covers the whole source table.
                        SearchParameters para = new SearchParameters()
                        {
                        };
                        // A page size of 1 with IsGetTotalCount keeps the fetched page to at most
                        // one row while still asking the repository for the full total.
                        para.PageInfo.PageSize = 1;
                        para.PageInfo.CurrentPage = 1;
                        para.PageInfo.IsGetTotalCount = true;
                        var servOwner = unity.Resolve<CrudRepository<owner>>();
                        var ownerList = servOwner.GetByPage(para);
                        // The total is read back from para.PageInfo rather than from the returned
                        // page, so this step depends on GetByPage writing the count into the
                        // parameters it was given.
                        totalCount = para.PageInfo.TotalCount;

                        // The SKU table is cleared before the owner table. Both clears always run,
                        // and their messages are joined into tip, so a failure in either one stops
                        // the owner copy.
                        string tip = ClearSkuData(towh);
                        tip += ClearOwnerData(towh);
                        // A null or empty tip means clearing succeeded. Any text at all counts as
                        // failure and the copy is not started, even though an earlier clear in the
                        // same case may already have run.
                        if (!string.IsNullOrEmpty(tip))
                        {
                            // On failure a one-item list is returned with COPY_COUNT 0 and IS_OK
                            // "N". The message passed through C.R ends with the text reported by
                            // the clear step.
                            return new List<CopyResult> { new CopyResult { TO_TABLE_NAME = "OWNER", COPY_COUNT = 0, IS_OK = "N", ERROR_MSG = C.R($"[货主],清空目标库失败,失败原因{tip}") } };
                        }

                        // The Copy* methods read this list by position, so the order is part of
                        // the contract: 0 is the source, 1 the target, 2 the total count, and 3 a
                        // key joined from both WH_GID values and the table name.
                        return CopyOwner(new List<object> { fromwh, towh, totalCount, fromwh.WH_GID + towh.WH_GID + tablename });
                    }
                case "CUSTOMER":
                    {
                        SearchParameters para = new SearchParameters()
                        {
                        };
                        para.PageInfo.PageSize = 1;
                        para.PageInfo.CurrentPage = 1;
                        para.PageInfo.IsGetTotalCount = true;
                        var servCustomer = unity.Resolve<CrudRepository<customer>>();
                        var customerList = servCustomer.GetByPage(para);
                        totalCount = para.PageInfo.TotalCount;

                        // Only the customer table is cleared here. Unlike OWNER and PACK, no SKU
                        // clear runs first.
                        string tip = ClearCustomerData(towh);
                        if (!string.IsNullOrEmpty(tip))
                        {
                            return new List<CopyResult> { new CopyResult { TO_TABLE_NAME = "CUSTOMER", COPY_COUNT = 0, IS_OK = "N", ERROR_MSG = C.R($"[客户],清空目标库失败,失败原因{tip}") } };
                        }

                        return CopyCustomer(new List<object> { fromwh, towh, totalCount, fromwh.WH_GID + towh.WH_GID + tablename });
                    }
                case "VENDOR":
                    {
                        SearchParameters para = new SearchParameters()
                        {
                        };
                        para.PageInfo.PageSize = 1;
                        para.PageInfo.CurrentPage = 1;
                        para.PageInfo.IsGetTotalCount = true;
                        var servVendor = unity.Resolve<CrudRepository<vendor>>();
                        var vendorList = servVendor.GetByPage(para);
                        totalCount = para.PageInfo.TotalCount;

                        string tip = ClearVendorData(towh);
                        if (!string.IsNullOrEmpty(tip))
                        {
                            return new List<CopyResult> { new CopyResult { TO_TABLE_NAME = "VENDOR", COPY_COUNT = 0, IS_OK = "N", ERROR_MSG = C.R($"[供应商],清空目标库失败,失败原因{tip}") } };
                        }

                        return CopyVendor(new List<object> { fromwh, towh, totalCount, fromwh.WH_GID + towh.WH_GID + tablename });
                    }
                case "CARRIER":
                    {
                        SearchParameters para = new SearchParameters()
                        {
                        };
                        para.PageInfo.PageSize = 1;
                        para.PageInfo.CurrentPage = 1;
                        para.PageInfo.IsGetTotalCount = true;
                        var servCarrier = unity.Resolve<CrudRepository<carrier>>();
                        var carrierList = servCarrier.GetByPage(para);
                        totalCount = para.PageInfo.TotalCount;

                        string tip = ClearCarrierData(towh);
                        if (!string.IsNullOrEmpty(tip))
                        {
                            return new List<CopyResult> { new CopyResult { TO_TABLE_NAME = "CARRIER", COPY_COUNT = 0, IS_OK = "N", ERROR_MSG = C.R($"[承运商],清空目标库失败,失败原因{tip}") } };
                        }

                        return CopyCarrier(new List<object> { fromwh, towh, totalCount, fromwh.WH_GID + towh.WH_GID + tablename });
                    }
                case "SKU_CLASS":
                    {
                        SearchParameters para = new SearchParameters()
                        {
                        };
                        para.PageInfo.PageSize = 1;
                        para.PageInfo.CurrentPage = 1;
                        para.PageInfo.IsGetTotalCount = true;
                        var servSkuClass = unity.Resolve<CrudRepository<sku_class>>();
                        var skuList = servSkuClass.GetByPage(para);
                        totalCount = para.PageInfo.TotalCount;

                        string tip = ClearSkuClassData(towh);
                        if (!string.IsNullOrEmpty(tip))
                        {
                            return new List<CopyResult> { new CopyResult { TO_TABLE_NAME = "SKU_CLASS", COPY_COUNT = 0, IS_OK = "N", ERROR_MSG = C.R($"[货品类型],清空目标库失败,失败原因{tip}") } };
                        }

                        return CopySkuClass(new List<object> { fromwh, towh, totalCount, fromwh.WH_GID + towh.WH_GID + tablename });
                    }
                case "PACK":
                    {
                        SearchParameters para = new SearchParameters()
                        {
                        };
                        para.PageInfo.PageSize = 1;
                        para.PageInfo.CurrentPage = 1;
                        para.PageInfo.IsGetTotalCount = true;
                        var servPack = unity.Resolve<CrudRepository<pack>>();
                        var packList = servPack.GetByPage(para);
                        totalCount = para.PageInfo.TotalCount;

                        // PACK, like OWNER, clears the SKU table first and joins both messages, so
                        // a failed SKU clear also stops the pack copy.
                        string tip = ClearSkuData(towh);
                        tip += ClearPackData(towh);
                        if (!string.IsNullOrEmpty(tip))
                        {
                            return new List<CopyResult> { new CopyResult { TO_TABLE_NAME = "PACK", COPY_COUNT = 0, IS_OK = "N", ERROR_MSG = C.R($"[包装],清空目标库失败,失败原因{tip}") } };
                        }

                        return CopyPack(new List<object> { fromwh, towh, totalCount, fromwh.WH_GID + towh.WH_GID + tablename });
                    }
                case "UOM":
                    {
                        SearchParameters para = new SearchParameters()
                        {
                        };
                        para.PageInfo.PageSize = 1;
                        para.PageInfo.CurrentPage = 1;
                        para.PageInfo.IsGetTotalCount = true;
                        var servUom = unity.Resolve<CrudRepository<uom>>();
                        var uomList = servUom.GetByPage(para);
                        totalCount = para.PageInfo.TotalCount;

                        string tip = ClearUomData(towh);
                        if (!string.IsNullOrEmpty(tip))
                        {
                            // From UOM onward, the error text comes from a resource key formatted
                            // with tip as its only argument, instead of an inline message.
                            return new List<CopyResult> { new CopyResult { TO_TABLE_NAME = "UOM", COPY_COUNT = 0, IS_OK = "N", ERROR_MSG = String.Format(C.R("BaseInfoService_000135"), tip) } };
                        }

                        return CopyUom(new List<object> { fromwh, towh, totalCount, fromwh.WH_GID + towh.WH_GID + tablename });
                    }
                case "LOT_TEMPLATE":
                    {
                        SearchParameters para = new SearchParameters()
                        {
                        };
                        para.PageInfo.PageSize = 1;
                        para.PageInfo.CurrentPage = 1;
                        para.PageInfo.IsGetTotalCount = true;
                        var servLotTemplate = unity.Resolve<CrudRepository<lot_template>>();
                        var lotTemplateList = servLotTemplate.GetByPage(para);
                        totalCount = para.PageInfo.TotalCount;

                        string tip = ClearLotTemplateData(towh);
                        if (!string.IsNullOrEmpty(tip))
                        {
                            return new List<CopyResult> { new CopyResult { TO_TABLE_NAME = "LOT_TEMPLATE", COPY_COUNT = 0, IS_OK = "N", ERROR_MSG = String.Format(C.R("BaseInfoService_000136"), tip) } };
                        }

                        return CopyLotTemplate(new List<object> { fromwh, towh, totalCount, fromwh.WH_GID + towh.WH_GID + tablename });
                    }
                case "LOT_ATTRIBUTE_CODE":
                    {
                        SearchParameters para = new SearchParameters()
                        {
                        };
                        para.PageInfo.PageSize = 1;
                        para.PageInfo.CurrentPage = 1;
                        para.PageInfo.IsGetTotalCount = true;
                        var servLotAttributeCode = unity.Resolve<CrudRepository<lot_attribute_code>>();
                        var lotAttributeCodeList = servLotAttributeCode.GetByPage(para);
                        totalCount = para.PageInfo.TotalCount;

                        string tip = ClearLotAttributeCodeData(towh);
                        if (!string.IsNullOrEmpty(tip))
                        {
                            return new List<CopyResult> { new CopyResult { TO_TABLE_NAME = "LOT_ATTRIBUTE_CODE", COPY_COUNT = 0, IS_OK = "N", ERROR_MSG = String.Format(C.R("BaseInfoService_000137"), tip) } };
                        }

                        return CopyLotAttributeCode(new List<object> { fromwh, towh, totalCount, fromwh.WH_GID + towh.WH_GID + tablename });
                    }
                case "SKU":
                    {
                        SearchParameters para = new SearchParameters()
                        {
                        };
                        para.PageInfo.PageSize = 1;
                        para.PageInfo.CurrentPage = 1;
                        para.PageInfo.IsGetTotalCount = true;
                        var servsku = unity.Resolve<CrudRepository<sku>>();
                        var SkuList = servsku.GetByPage(para);
                        totalCount = para.PageInfo.TotalCount;

                        string tip = ClearSkuData(towh);
                        if (!string.IsNullOrEmpty(tip))
                        {
                            return new List<CopyResult> { new CopyResult { TO_TABLE_NAME = "SKU", COPY_COUNT = 0, IS_OK = "N", ERROR_MSG = String.Format(C.R("BaseInfoService_000138"), tip) } };
                        }

                        return CopySku(new List<object> { fromwh, towh, totalCount, fromwh.WH_GID + towh.WH_GID + tablename });
                    }
                case "SYS_CODE":
                    {
                        SearchParameters para = new SearchParameters()
                        {
                        };
                        para.PageInfo.PageSize = 1;
                        para.PageInfo.CurrentPage = 1;
                        para.PageInfo.IsGetTotalCount = true;
                        var servSysCode = unity.Resolve<CrudRepository<sys_code>>();
                        var sysCodeList = servSysCode.GetByPage(para);
                        totalCount = para.PageInfo.TotalCount;

                        string tip = ClearSysCodeData(towh);
                        if (!string.IsNullOrEmpty(tip))
                        {
                            return new List<CopyResult> { new CopyResult { TO_TABLE_NAME = "SYS_CODE", COPY_COUNT = 0, IS_OK = "N", ERROR_MSG = String.Format(C.R("BaseInfoService_000139"), tip) } };
                        }

                        return CopySysCode(new List<object> { fromwh, towh, totalCount, fromwh.WH_GID + towh.WH_GID + tablename });
                    }
                case "SYS_SETTING":
                    {
                        SearchParameters para = new SearchParameters()
                        {
                        };
                        para.PageInfo.PageSize = 1;
                        para.PageInfo.CurrentPage = 1;
                        para.PageInfo.IsGetTotalCount = true;
                        var servSysSetting = unity.Resolve<CrudRepository<sys_setting>>();
                        var sysSettingList = servSysSetting.GetByPage(para);
                        totalCount = para.PageInfo.TotalCount;

                        string tip = ClearSysSettingData(towh);
                        if (!string.IsNullOrEmpty(tip))
                        {
                            return new List<CopyResult> { new CopyResult { TO_TABLE_NAME = "SYS_SETTING", COPY_COUNT = 0, IS_OK = "N", ERROR_MSG = String.Format(C.R("BaseInfoService_000140"), tip) } };
                        }
                        return CopySysSetting(new List<object> { fromwh, towh, totalCount, fromwh.WH_GID + towh.WH_GID + tablename });
                    }
                case "IMPORT":
                    {
                        SearchParameters para = new SearchParameters()
                        {
                        };
                        para.PageInfo.PageSize = 1;
                        para.PageInfo.CurrentPage = 1;
                        para.PageInfo.IsGetTotalCount = true;
                        var servImport = unity.Resolve<CrudRepository<import>>();
                        var importList = servImport.GetByPage(para);
                        totalCount = para.PageInfo.TotalCount;

                        string tip = ClearImportData(towh);
                        if (!string.IsNullOrEmpty(tip))
                        {
                            return new List<CopyResult> { new CopyResult { TO_TABLE_NAME = "IMPORT", COPY_COUNT = 0, IS_OK = "N", ERROR_MSG = string.Format(C.R("BaseInfoService_000141"), tip) } };
                        }

                        return CopyImport(new List<object> { fromwh, towh, totalCount, fromwh.WH_GID + towh.WH_GID + tablename });
                    }
                case "DATA_INSULATE":
                    {
                        SearchParameters para = new SearchParameters()
                        {
                        };
                        para.PageInfo.PageSize = 1;
                        para.PageInfo.CurrentPage = 1;
                        para.PageInfo.IsGetTotalCount = true;
                        var servDataIns = unity.Resolve<CrudRepository<data_insulate>>();
                        var dataInsList = servDataIns.GetByPage(para);
                        totalCount = para.PageInfo.TotalCount;

                        string tip = ClearDataInsulateData(towh);
                        if (!string.IsNullOrEmpty(tip))
                        {
                            return new List<CopyResult> { new CopyResult { TO_TABLE_NAME = "DATA_INSULATE", COPY_COUNT = 0, IS_OK = "N", ERROR_MSG = string.Format(C.R("BaseInfoService_000142"), tip) } };
                        }

                        return CopyDataInsulate(new List<object> { fromwh, towh, totalCount, fromwh.WH_GID + towh.WH_GID + tablename });
                    }
                case "RULE_SET_ALL":
                    {
                        // RULE_SET_ALL covers several tables, so GetRuleSetAllCount fills cntList
                        // with per-table counts through the ref parameter.
                        Dictionary<string, int> cntList = new Dictionary<string, int>();
                        // The return value is kept in totalCount, but only cntList is passed on to
                        // CopyRuleSetAll.
                        totalCount = GetRuleSetAllCount(fromwh, ref cntList);

                        // One clear call covers the whole rule set on the target. As in the other
                        // cases, any returned text stops the copy before it starts.
                        string tip = ClearRuleSetAllData(towh);
                        if (!string.IsNullOrEmpty(tip))
                        {
                            return new List<CopyResult> { new CopyResult { TO_TABLE_NAME = "RULE_SET_ALL", COPY_COUNT = 0, IS_OK = "N", ERROR_MSG = string.Format(C.R("BaseInfoService_000143"), tip) } };
                        }

                        // Slot 2 here holds the Dictionary<string, int> rather than an int.
                        // Whatever reads this list therefore gets per-table counts in that
                        // position, not a single total.
                        return CopyRuleSetAll(new List<object> { fromwh, towh, cntList, fromwh.WH_GID + towh.WH_GID + tablename });
                    }
                default:
                    // Any other name is passed to WHSettingFactory together with both warehouse
                    // settings. No count query and no Clear*Data call run on this path.
                    WHSetting setting = WHSettingFactory.CreateInstance(tablename, fromwh, towh);

                    // A null setting produces a failure result that names the table.
                    if (setting != null)
                    {
                        // Copy() reports only success or failure as a bool, so COPY_COUNT stays 0
                        // and IS_OK alone separates "Y" from "N". TO_TABLE_NAME is not set on any
                        // result from this branch.
                        if (setting.Copy())
                        {
                            return new List<CopyResult> { new CopyResult { COPY_COUNT = 0, IS_OK = "Y", ERROR_MSG = string.Format(C.R("BaseInfoService_000144"), tablename) } };
                        }
                        else
                        {
                            return new List<CopyResult> { new CopyResult { COPY_COUNT = 0, IS_OK = "N", ERROR_MSG = string.Format(C.R("BaseInfoService_000145"), tablename) } };
                        }
                    }
                    else
                    {
                        return new List<CopyResult> { new CopyResult { COPY_COUNT = 0, IS_OK = "N", ERROR_MSG = string.Format(C.R("BaseInfoService_000146"), tablename) } };
                    }
            }
        }

        /// <summary>
        /// Copies owners from source to target in pages. obj must be the four-item list built in
        /// CopyData, and its items are cast by position, so a reordered or shorter list fails here.
        /// The page size comes from the warehouse thread count, and one CopyResult per page is
        /// returned.
        /// </summary>
        private List<CopyResult> CopyOwner(object obj)
        {
            List<int> pageSizeIdxList = new List<int>();
            List<int> pageIdxList = new List<int>();

            // If obj is not a List<object>, the as cast gives null and the indexing below throws.
            // Convert.ToInt32 on item 2 accepts the boxed int placed there by CopyData.
            List<object> list = obj as List<object>;
            WHConfigQueryDTO fromwh = list[0] as WHConfigQueryDTO;
            WHConfigQueryDTO towh = list[1] as WHConfigQueryDTO;
            int totalCount = Convert.ToInt32(list[2]);
            string transfer = list[3] as string;

            // 除于页数=1表示正常模式,否则是多进程模式
            int devideSize = 1;

            // When the total exceeds the warehouse thread count T, the page size becomes
            // totalCount / T using integer division. Otherwise every page holds one row. For
            // example, 7 rows with T = 10 give 7 pages of 1 row. The page count is only close to T
            // when totalCount is large compared with T: 19 rows with T = 10 round down to size 1
            // and give 19 pages.
            if (totalCount > CacheMethod.GetWhThreadCount(fromwh.WH_GID))
            {
                devideSize = totalCount / CacheMethod.GetWhThreadCount(fromwh.WH_GID);
            }

            // Number of full pages. devideSize is at least 1 here, so this division always has a
            // valid divisor.
            int devide = totalCount / devideSize;


            // Rows left over after the full pages. For example, 1055 rows with T = 10 give
            // devideSize 105, devide 10 and m 5.
            int m = totalCount - (devide * devideSize);

            // One extra page is added when m is positive, so the 1055-row example yields 11 pages
            // of size 105, the last one holding only the 5 leftover rows. With 0 rows no page is
            // added and an empty list is returned. Page numbers start at 1.
            for (int i = 1; i <= devide + (m > 0 ? 1 : 0); i++)
            {
                pageIdxList.Add(i);
                pageSizeIdxList.Add(devideSize);
            }

            //将并行操作拆分成多个线程次序执行。
            List<CopyResult> list1 = new List<CopyResult>();

            //每个线程，生成一批数据并插入
            list1.AddRange(MultiTaskFactory.GetResult<int, CopyResult>(pageSizeIdxList, (pageSize, index) =>
            {
                // The callback receives a page size and its position in pageSizeIdxList, and that
                // position selects the page number from pageIdxList. Both lists must therefore
                // keep the same length and order. The login user and session id are read inside
                // each callback and passed to SaveCopyOwner.
                return SaveCopyOwner(fromwh, towh, pageSize, pageIdxList[index], UserContext.GetLoginUser(), UserContext.GetUserSessionID());
            }));


            // Holds one entry per page, in the order MultiTaskFactory returns them. Each entry's
            // COPY_COUNT and IS_OK come from SaveCopyOwner.
            return list1;
        }



        #endregion


    }
}
