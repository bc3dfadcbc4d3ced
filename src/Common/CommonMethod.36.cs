/*
 * Static helpers for the warehouse service, grouped in one partial class. The current warehouse's
 * configuration comes from the work context, with Utility.GetWahouseInfo as the fallback. GetWh
 * feeds GetWhInfo, GetCurrentWhConfig, GetDatabaseType and CreateWmsDbContext. The reflection pair
 * GetValue and SetValue lets LotAttrubuteConvertFiled read and rewrite lot attribute columns on
 * any row type that has SKU_ID and OWNER_ID. User rights become ConditionItem lists that
 * FilterDataByUserIdentity writes as SQL, and the search builders tag each record's conditions
 * with a "KeyOrGroup,i" OrGroup; the rest covers transactional saves, deletes, inventory and
 * column sums, property clearing and text-file logging.
 */
using SCM.Contract.Common;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Data.Common;
using Autofac;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Internal;
using Newtonsoft.Json;
using Quantum.FrameWorkCore.EFEx;

using Quantum.FrameWorkCore;
using Quantum;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.SystemModels;
using Quantum.FrameWorkCore.EFEx.IndependentPaging;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Interface;
using Quantum.Framework.Configration;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.Configration;
using Quantum.Framework.Core.StandardLib;
using Quantum.Framework.Core.StandardLib.InternalIOC;
using System.IO;
using SCM.WMS7.DTO.Other;
using AutoMapper;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.RoleManage.DTO;
using Quantum.Framework.Application;
using System.Linq.Expressions;
using SCM.WMS7.DTO;
using Quantum.Framework.WebApp;
using Quantum.Framework.WebApp.Module;
using Quantum.Framework;
using Quantum.Framework.WebApp.Interface;
using SCM.Contract.WMS7.Common;
using Quantum.FrameWorkCore.Cache;

namespace SCM.WMS7.Service.Common
{
    public partial class CommonMethod
    {
        #region 获取lot_attribute label数据
        /// <summary>
        /// 获取lot_attribute 转换后值
        /// 知道具体列名时：conditionItemDTOs.Model = CommonSingle.Ex;
        /// 需转换字段为其他表时,字段名称：lot_attribute 转换字段+"ConvertValue"
        /// </summary>
        /// <typeparam name="TData"></typeparam>
        /// <param name="unity"></param>
        /// <param name="datas"></param>
        /// <param name="filed">lot_attribute_07,lot_attribute_08,g……  查询指定字段数据</param>
        /// <param name="resultFiledName"></param>
        /// <param name="isResult">赋值自定义字段IsResult，存储查询类型等信息</param>
        /// <param name="isConvert">赋值自定义字段存储转bom_code后值</param>
        /// <param name="lotAttriButeLable">匹配指定LABEL  "SCM"</param>
        public static void LotAttrubuteConvertFiled<TData>(IWmsWorkContext unity,
            List<TData> datas,
            string filed = "",
            bool isConvert = true,
            bool isResult = false,
            string resultFiledName = "LotAttributeConvertValue",
            string lotAttriButeLable = "")
        {
            // The attribute code list is cached per warehouse. The key is the session warehouse's
            // WH_GID followed by "lot_attribute_code", so with no warehouse in session every
            // caller shares the bare "lot_attribute_code" key.
            var cache = CacheManager.GetCache();
            var warehouse = CommonHelper.GetWarehouseFromSession();
            var cacheName = nameof(lot_attribute_code);
            var cacheKey = (warehouse?.WH_GID ?? string.Empty) + cacheName.ToLower();

            List<lot_attribute_code> lotAttrcodelist = new List<lot_attribute_code>();

            #region 判断子类是否有子类父类没有字段
            // Both repositories are resolved before the null check, so the work context must be
            // able to supply them even when datas is null.
            var context = unity.Resolve<Quantum.FrameWorkCore.EFEx.DbContextFactory<scmwmsContext>>();
            var crud = unity.Resolve<CrudRepository>();
            if (datas == null)
            {
                return;
            }
            // Rows are matched to their SKU through SKU_ID and OWNER_ID. A TData lacking either
            // property is left unchanged, and the method returns without querying.
            var properties = typeof(TData).GetProperties();
            if (properties.FirstOrDefault(f => f.Name == nameof(purchase_order_detail.SKU_ID)) == null ||
                properties.FirstOrDefault(f => f.Name == nameof(purchase_order_detail.OWNER_ID)) == null)
            {
                return;
            }


            #endregion


            List<string> filedList = new List<string>();

            #region 获取lot_attribute 和 lot_template_detail
            // On a cache miss the whole lot_attribute_code table is read once and stored; later
            // calls with the same key reuse that list without reloading it.
            lotAttrcodelist = cache.Get<List<lot_attribute_code>>(cacheKey);
            if (lotAttrcodelist == null)
            {
                lotAttrcodelist = context.GetDBContext().Set<lot_attribute_code>().ToList();
                cache.Set(cacheKey, lotAttrcodelist);
            }
            List<lot_template_detail> templateDetails = new List<lot_template_detail>();

            // With no field list given, every property name of lot_attribute is a candidate, and
            // the loop below keeps only those TData also has. Otherwise the comma list is used
            // with empty parts dropped, so "lot_attribute_07,,lot_attribute_08" gives two fields.
            if (string.IsNullOrEmpty(filed))
            {
                filedList = typeof(lot_attribute).GetProperties().ToList().Select(s => s.Name).ToList();
            }
            else
            {
                filedList = filed.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
            }

            List<string> skuIds = new List<string>();
            List<string> ownerIds = new List<string>();
            // GetValue casts the property value to string, so SKU_ID and OWNER_ID must be string
            // properties; the distinct lists bound the single SKU query below.
            datas.ForEach(f =>
            {
                skuIds.Add(GetValue<string>(f, nameof(purchase_order_detail.SKU_ID)));
                ownerIds.Add(GetValue<string>(f, nameof(purchase_order_detail.OWNER_ID)));
            });

            skuIds = skuIds.Distinct().ToList();
            ownerIds = ownerIds.Distinct().ToList();

            // The query matches any listed owner with any listed SKU, so it can return pairs that
            // no row has. The loop below picks the SKU by each row's exact owner and SKU pair.
            var skus = crud.GetByQuery<sku>(s => ownerIds.Contains(s.OWNER_ID) && skuIds.Contains(s.SKU_ID));//SKU分类

            var lotTemplateIds = skus.Select(f => f.LOT_TEMPLATE_ID).Distinct().ToList();
            // Template details are fetched for every template these SKUs use; a SKU with no
            // template contributes a null id here and matches no detail later.
            templateDetails = crud.GetByIDs<lot_template_detail>(l => l.LOT_TEMPLATE_ID, lotTemplateIds);

            #region 筛选lat_attribute_label：SCM
            // The label filter replaces the field list only when no explicit fields were passed.
            // It keeps the LOT_ATTR_FIELD of each detail whose label contains the given text, so
            // an explicit field list takes precedence over the label.
            if (!string.IsNullOrEmpty(lotAttriButeLable) && string.IsNullOrEmpty(filed))
            {
                filedList = templateDetails.Where(w => !string.IsNullOrEmpty(w.LOT_ATTR_LABEL) && w.LOT_ATTR_LABEL.Contains(lotAttriButeLable))
                    .Select(s => s.LOT_ATTR_FIELD).Distinct().ToList();
            }
            #endregion

            #endregion

            // Fields are processed one after another over all rows. A field named twice in filed
            // is converted twice, the second pass working on the already converted names.
            foreach (var item in filedList)
            {
                // Candidate fields that TData does not declare are skipped, which trims the full
                // lot_attribute property list down to the row type.
                var prop = properties.FirstOrDefault(f => f.Name == item);
                if (prop == null)
                    continue;
                foreach (var data in datas)
                {
                    var skuId = GetValue<string>(data, nameof(purchase_order_detail.SKU_ID));
                    var ownerId = GetValue<string>(data, nameof(purchase_order_detail.OWNER_ID));
                    var lotValue = GetValue<string>(data, prop.Name);
                    // The template is found per row from its own owner and SKU. Without a matching
                    // SKU, lotTemplateId is null, no detail matches and the row keeps its value.
                    var lotTemplateId = skus.FirstOrDefault(f => f.SKU_ID == skuId && f.OWNER_ID == ownerId)?.LOT_TEMPLATE_ID;
                    var detail = templateDetails.FirstOrDefault(f => f.LOT_TEMPLATE_ID == lotTemplateId && f.LOT_ATTR_FIELD == prop.Name);
                    if (detail != null)
                    {
                        // A detail is used when no label was asked for, or when its LOT_ATTR_LABEL
                        // contains the requested label; this check also applies when explicit
                        // fields were passed.
                        if(detail != null && string.IsNullOrEmpty(lotAttriButeLable)  || detail.LOT_ATTR_LABEL?.Contains(lotAttriButeLable) == true)
                        {
                            // Type "40" holds one code, looked up in the code group named by
                            // LOT_ATTR_VALUE; the property is overwritten with its CODE_NAME, so a
                            // value with no matching code becomes null. For example, with
                            // LOT_ATTR_VALUE "G1" and value "01", the row gets the CODE_NAME of
                            // the code whose GROUP_ID is "G1" and CODE_ID is "01".
                            if (isConvert && detail.LOT_ATTR_TYPE == "40" && !string.IsNullOrEmpty(lotValue))
                            {
                                var value = lotAttrcodelist.FirstOrDefault(f =>
                                    f.GROUP_ID == detail.LOT_ATTR_VALUE && f.CODE_ID == lotValue)?.CODE_NAME;
                                SetValue(data, prop.Name, value);
                            }
                            // Type "50" holds a comma-separated list of codes. Each listed code
                            // found in the group contributes its name, codes not found are
                            // dropped, and names are joined with commas in the cached list's
                            // order, not the value's. For "03,01" with both codes present, the
                            // result is "name01,name03" if code 01 comes first in the list.
                            if (isConvert && detail.LOT_ATTR_TYPE == "50" && !string.IsNullOrEmpty(lotValue))
                            {
                                var lotValues = lotValue.Split(",", StringSplitOptions.RemoveEmptyEntries);
                                var value = lotAttrcodelist.Where(f => f.GROUP_ID == detail.LOT_ATTR_VALUE && lotValues.Contains(f.CODE_ID)).Select(s => s.CODE_NAME);
                                SetValue(data, prop.Name, string.Join(",", value));
                            }

                            // The result property is looked up on the row's runtime type, so a
                            // subclass can carry it even when TData does not.
                            var reProp = data.GetType().GetProperty(resultFiledName);

                            // With isResult, the result property receives the field's name and
                            // type and, for types "40" and "50", every code in its group as
                            // choices. One property serves all fields, so when several fields are
                            // converted, the last one processed for a row is what remains.
                            if (isResult && reProp != null)
                            {
                                List<LotAttributeDetail> lotAttrDetails = new List<LotAttributeDetail>();
                                if (detail.LOT_ATTR_TYPE == "50"
                                    || detail.LOT_ATTR_TYPE == "40")
                                {
                                    lotAttrDetails = lotAttrcodelist.Where(l => l.GROUP_ID == detail.LOT_ATTR_VALUE)
                                        .Select(s => new LotAttributeDetail { CODE_ID = s.CODE_ID, CODE_NAME = s.CODE_NAME })
                                        .ToList();
                                }
                                // SetValue assigns through reflection, so the result property must
                                // accept a LotTemplateDetailConvertDTO.
                                SetValue(data, resultFiledName, new LotTemplateDetailConvertDTO
                                {
                                    LOT_ATTR_FIELD = prop.Name,
                                    LOT_ATTR_TYPE = detail.LOT_ATTR_TYPE,
                                    lotAttrs = lotAttrDetails
                                });
                            }
                        }
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Assigns through reflection on the runtime type. Unlike GetValue there is no
        /// missing-property check, so the named property must exist and accept a T.
        /// </summary>
        public static void SetValue<T>(object obj, string fieldName, T value)
        {
            obj.GetType().GetProperty(fieldName).SetValue(obj, value);
        }
        /// <summary>
        /// Reads a property by name on the runtime type. A missing property yields default(T), null
        /// for strings, while an existing one is cast to T, so its value must be a T; a null value
        /// cast to a non-nullable value type T throws.
        /// </summary>
        public static T GetValue<T>(object obj, string fieldName)
        {
            var prop = obj.GetType().GetProperty(fieldName);
            if (prop == null)
            {
                return default(T);
            }
            return (T)prop.GetValue(obj);
        }

        /// <summary>
        /// The warehouse's database type in upper case (MYSQL, ORACLE): the name the SQL
        /// implementations are registered under.
        /// </summary>
        public static string GetDatabaseType(IWmsWorkContext unity)
        {
            // Null when no warehouse is found or its type is not set; a stored "mysql" comes back
            // as "MYSQL".
            return GetWh(unity)?.WH_DATABASE_TYPE?.ToUpper();
        }

        /// <summary>
        /// A new context on the warehouse's database, for background work that must not share
        /// the request's context.
        /// </summary>
        public static scmwmsContext CreateWmsDbContext(IWmsWorkContext unity)
        {
            // A new factory is created and initialised with the warehouse from GetWh on every
            // call, so each caller gets its own context and owns it.
            var factory = new SCM.WMS7.Service.Common.DbContextFactory.WMSPublicDbContextFactory();
            factory.Init(GetWh(unity));
            return (scmwmsContext)factory.GetDBContext();
        }

        /// <summary>
        /// The location code stored in the database for a scanned or typed location: the LOC of
        /// the location whose code, logic location or name is the value. Throws when there is no
        /// such location.
        /// </summary>
        public static string CoventLoc2DbValue(string loc, IWmsWorkContext unity)
        {
            // Null or empty input is returned unchanged without a lookup.
            if (string.IsNullOrEmpty(loc))
            {
                return loc;
            }
            var repo = unity.Resolve<CrudRepositoryBase>();
            // The three lookups run in order and stop at the first hit, so a value that is some
            // location's LOC wins over an equal LOGIC_LOC or LOC_NAME of another. A typed value
            // that matches only some location's LOGIC_LOC returns that location's LOC.
            var location = repo.Get<location>(n => n.LOC == loc, true)
                ?? repo.Get<location>(n => n.LOGIC_LOC == loc, true)
                ?? repo.Get<location>(n => n.LOC_NAME == loc, true);
            if (location == null)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("{0}[{1}]不存在"), Quantum.FrameWorkCore.WebUI.C.R("LOC"), loc));
            }
            return location.LOC;
        }

        /// <summary>
        /// Writes an operation error log row through the unit of work's connection (in its
        /// transaction when one is open); with isCommit the unit of work is committed at once.
        /// </summary>
        public static void OrderOperationErrorLog(operation_error_log log, IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, string whGid, bool isCommit = false)
        {
            // ExecuteSqlInterpolated sends each interpolated value as a parameter rather than
            // splicing it into the SQL text, so values containing quotes are stored as given.
            unitOfWork.DataContext.Database.ExecuteSqlInterpolated($@"INSERT INTO operation_error_log
                (OPEARTION_FUNCTION, OPEARTION_INTERFACE_NAME, OPEARTION_MODULE, OPERATION_DEVICE_TYPE, OPERATION_ERROR_CONTENT, OPERATION_NAME, OPERATION_TYPE, ORDER_ID)
                VALUES ({log.OPEARTION_FUNCTION}, {log.OPEARTION_INTERFACE_NAME}, {log.OPEARTION_MODULE}, {log.OPERATION_DEVICE_TYPE}, {log.OPERATION_ERROR_CONTENT}, {log.OPERATION_NAME}, {log.OPERATION_TYPE}, {log.ORDER_ID})");
            // Without isCommit, committing is left to the caller's unit of work.
            if (isCommit)
            {
                unitOfWork.Commit(true);
            }
        }

        /// <summary>
        /// The owner's inventory summed per SKU: on hand, available, and not available (on hand
        /// less available). skuIds is the SKU list joined with "','".
        /// </summary>
        public static List<InvSumByOwnerSku> GetInvSumByOwnerSkuList(IWmsWorkContext unity, string ownerId, string skuIds)
        {
            // Splitting on the three-character separator turns "A','B" into A and B. A null or
            // empty skuIds gives an empty list, which matches no inventory row, so the result is
            // empty.
            var skus = (skuIds ?? string.Empty).Split(new[] { "','" }, StringSplitOptions.RemoveEmptyEntries).ToList();
            // Only the four needed columns are read; summing happens in memory after the query.
            var invs = unity.Resolve<CrudRepositoryBase>().GetQueryableByQuery<vinventory>(n => n.OWNER_ID == ownerId && skus.Contains(n.SKU_ID), false)
                .Select(n => new { n.OWNER_ID, n.SKU_ID, n.INV_QTY, n.AVAILABLE_QTY })
                .ToList();
            // Rows are grouped per SKU, and a null AVAILABLE_QTY counts as 0. For example, rows of
            // one SKU with INV_QTY 10 and AVAILABLE_QTY 7, and with INV_QTY 5 and AVAILABLE_QTY
            // null, give INV_QTY 15, AVAILABLE_QTY 7 and UNAVAILABLE_QTY 8.
            return invs.GroupBy(n => n.SKU_ID).Select(g => new InvSumByOwnerSku
            {
                OWNER_ID = ownerId,
                SKU_ID = g.Key,
                INV_QTY = g.Sum(n => n.INV_QTY),
                AVAILABLE_QTY = g.Sum(n => n.AVAILABLE_QTY ?? 0),
                UNAVAILABLE_QTY = g.Sum(n => n.INV_QTY - (n.AVAILABLE_QTY ?? 0))
            }).ToList();
        }

        /// <summary>
        /// The owner's inventory of one SKU (see GetInvSumByOwnerSkuList); null when there is none.
        /// </summary>
        public static InvSumByOwnerSku GetInvSumByOwnerSku(IWmsWorkContext unity, string ownerId, string skuId)
        {
            // A single id contains no separator, so the list lookup runs for that SKU only and
            // yields at most one group.
            return GetInvSumByOwnerSkuList(unity, ownerId, skuId).FirstOrDefault();
        }

        /// <summary>
        /// The configuration of the context's warehouse (see GetWh).
        /// </summary>
        public static WHConfigQueryDTO GetCurrentWhConfig(IWmsWorkContext unity)
        {
            return GetWh(unity);
        }

        /// <summary>
        /// The user's default owner: the owner right marked as default, else the first one.
        /// </summary>
        public static string GetDefaultOwnerIdByUser(DTO_LOGIN_USER_INFO user)
        {
            // A null user, or a user without owner rights, has no default owner.
            var rights = user?.GetListOwnerRight();
            if (rights == null || rights.Count == 0)
            {
                return null;
            }
            // When several rights are flagged "Y", the first flagged one wins.
            return (rights.FirstOrDefault(n => n.IS_DEFAULT == "Y") ?? rights.First()).OWNER_ID;
        }

        /// <summary>
        /// Uses the configuration the work context supplies only when it names a database;
        /// otherwise the warehouse from Utility.GetWahouseInfo is copied field by field into a new
        /// WHConfigQueryDTO. When neither gives a usable warehouse, the resolved value is returned
        /// as is, possibly null or without a database.
        /// </summary>
        public static WHConfigQueryDTO GetWh(IWmsWorkContext unity)
        {
            WHConfigQueryDTO WhInfo = null;
            if (unity != null)
            {
                WhInfo = unity.Resolve<WHConfigQueryDTO>();
                // The log line records the resolved configuration's warehouse id, name and
                // database, or blanks when it is null.
                LogEx.LogInfo($"GetWh:unity不为空，仓库信息：{WhInfo?.WH_GID},{WhInfo?.WH_NAME},{WhInfo?.WH_DATABASE}");
            }
           
            // An entry without WH_DATABASE counts as missing, so a context that supplies only
            // partial warehouse data still leads to the fallback.
            if (WhInfo == null || string.IsNullOrEmpty(WhInfo.WH_DATABASE))
            {
                var WhInfos = Utility.GetWahouseInfo();
                if (WhInfos != null)
                {
                    LogEx.LogInfo($"GetWh:仓库信息为空，缓存仓库信息：{WhInfos.WH_GID},{WhInfos.WH_NAME},{WhInfos.WH_DATABASE}");
                    // A new DTO is built from the fallback's fields; it carries the same twelve
                    // fields that GetWhInfo copies back out.
                    return new WHConfigQueryDTO
                    {
                        WH_GID = WhInfos.WH_GID,
                        WH_ID = WhInfos.WH_ID,
                        WH_SERVER = WhInfos.WH_SERVER,
                        WH_DATABASE = WhInfos.WH_DATABASE,

                        WH_DATABASE_TYPE = WhInfos.WH_DATABASE_TYPE,
                        WH_DB_LOGIN_ID = WhInfos.WH_DB_LOGIN_ID,
                        WH_DB_LOGIN_PWD = WhInfos.WH_DB_LOGIN_PWD,
                        WH_DB_PORT = WhInfos.WH_DB_PORT,
                        WH_ICON = WhInfos.WH_ICON,

                        WH_NAME = WhInfos.WH_NAME,
                        SHOW_TIME_ZONE = WhInfos.SHOW_TIME_ZONE,
                        WH_DB_CHARACTERSET = WhInfos.WH_DB_CHARACTERSET
                    };
                }

            }
            return WhInfo;
        }


        /// <summary>
        /// Returns the GetWh result as a DTO_WMS_WAREHOUSE_INFO with the same twelve fields. It
        /// reads wh without a null check, so it relies on GetWh finding a warehouse.
        /// </summary>
        public static DTO_WMS_WAREHOUSE_INFO GetWhInfo(IWmsWorkContext unity)
        {
            var wh = GetWh(unity);

            return new DTO_WMS_WAREHOUSE_INFO
            {
                WH_GID = wh.WH_GID,
                WH_ID = wh.WH_ID,
                WH_SERVER = wh.WH_SERVER,
                WH_DATABASE = wh.WH_DATABASE,

                WH_DATABASE_TYPE = wh.WH_DATABASE_TYPE,
                WH_DB_LOGIN_ID = wh.WH_DB_LOGIN_ID,
                WH_DB_LOGIN_PWD = wh.WH_DB_LOGIN_PWD,
                WH_DB_PORT = wh.WH_DB_PORT,
                WH_ICON = wh.WH_ICON,

                WH_NAME = wh.WH_NAME,
                SHOW_TIME_ZONE = wh.SHOW_TIME_ZONE,
                WH_DB_CHARACTERSET = wh.WH_DB_CHARACTERSET
            };
        }

        /// <summary>
        /// Gives the warehouse id from the context's configuration when that has a WH_GID, else
        /// from Utility.GetWahouseInfo. A null context gives null, while a missing fallback gives
        /// an empty string.
        /// </summary>
        public static string GetWhGid(IWmsWorkContext unity)
        {
            if (unity == null)
            {
                return null;
            }
            WHConfigQueryDTO WhInfo = unity.Resolve<WHConfigQueryDTO>();
            // A configuration with an empty WH_GID is treated as absent, so the overload below
            // falls back instead of returning the empty id.
            if (WhInfo != null && string.IsNullOrEmpty(WhInfo.WH_GID))
            {
                WhInfo = null;
            }
            return GetWhGid(WhInfo);
        }

        /// <summary>
        /// Unlike GetWhGid, returns whatever WH_GID the context's configuration holds, null or
        /// empty included, with no fallback.
        /// </summary>
        public static string GetWhGidNew(IWmsWorkContext unity)
        {
            if (unity == null)
            {
                return null;
            }
            WHConfigQueryDTO WhInfo = unity.Resolve<WHConfigQueryDTO>();

            return WhInfo?.WH_GID;
        }


        /// <summary>
        /// A given configuration's WH_GID is returned as is, even when empty; only a null
        /// configuration triggers the fallback.
        /// </summary>
        public static string GetWhGid(WHConfigQueryDTO whconfig)
        {
            if (whconfig != null)
            {
                return whconfig.WH_GID;
            }
            var WhInfo = Utility.GetWahouseInfo();
            if (WhInfo == null)
            {
                return string.Empty;
            }
            return WhInfo.WH_GID;
        }

        public static string GenerateGUID()
        {
            // Format "N" gives 32 hex digits without hyphens.
            return Guid.NewGuid().ToString("N");
        }
        public static string GenerateUUID()
        {
            // The default format gives 36 characters: 32 hex digits and four hyphens.
            return Guid.NewGuid().ToString();
        }
        public static string GenerateGUID16String()
        {
            var str = Guid.NewGuid();
            // Multiplies (byte + 1) over the 16 GUID bytes in a long, subtracts the current ticks
            // and prints the difference in lowercase hex, so the length of the result depends on
            // the value.
            var left = str.ToByteArray().Aggregate(1L,
                (current, b) => current * (b + 1));
            return string.Format("{0:x}", (left - DateTime.Now.Ticks));
        }

        public static void InsertTxt(string info, string path = "", bool checkappsetting = false)
        {
            // LogWriteLock is held for the whole write, so concurrent callers append one at a
            // time; the finally releases it even when file access throws.
            LogWriteLock.EnterWriteLock();
            try
            {
                string logpath = string.Empty;

                // Without checkappsetting the path is never empty here. A given path is used
                // directly as the folder, else the date folder under BaseDirectory\LogTxt.
                if (!checkappsetting)
                {
                    if (!string.IsNullOrEmpty(path))
                    {
                        logpath = path;
                    }
                    else
                    {
                        logpath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LogTxt",
                            DateTime.Now.ToString("yyyyMMdd"));
                    }
                }

                // The configured LogTxtPath is consulted only when checkappsetting is set, since
                // otherwise the path was filled above; the date folder is added under LogTxt there
                // too.
                if (string.IsNullOrEmpty(logpath))
                {
                    logpath = StandardToolFactory.ToolInstanst["LogTxtPath"];
                    if (!string.IsNullOrEmpty(logpath))
                    {
                        logpath = Path.Combine(logpath, "LogTxt", DateTime.Now.ToString("yyyyMMdd"));
                    }
                }



                // With checkappsetting and no configured path, nothing is written.
                if (string.IsNullOrEmpty(logpath))
                {
                    return;
                }
                if (!Directory.Exists(logpath))
                {
                    Directory.CreateDirectory(logpath);
                }
                // The file is named yyyyMMdd.txt after the current date, so one day's entries
                // share a file inside the chosen folder.
                var filpath = Path.Combine(logpath, DateTime.Now.ToString("yyyyMMdd") + ".txt");
                if (!File.Exists(filpath))
                {
                    File.Create(filpath).Close();
                }
                FileStream fileStream = new FileStream(filpath, FileMode.Append);
                StreamWriter writer = new StreamWriter(fileStream);
                // AppendLine already ends the text with a newline and WriteLine adds another, so
                // each entry is followed by an empty line.
                writer.WriteLine(new StringBuilder().AppendLine(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "," + info));
                writer.Close();
                fileStream.Close();
            }
            finally
            {
                LogWriteLock.ExitWriteLock();
            }

        }

        public static void Delete(IWmsWorkContext unity, Type[] types,
            string field, object[] vals)
        {
            // Applies the same field to every type. The types must be distinct, since ToDictionary
            // throws on a duplicate key.
            Delete(unity, types.ToDictionary(n => n, n => field), vals);
        }


        public static void Delete(IWmsWorkContext unity, Dictionary<Type, string> typeDic,
            params object[] vals)
        {
            // A fresh CrudRepository is resolved per type and pointed at it through Type, then
            // given that type's field and the shared vals. One Commit after the loop covers every
            // type.
            var uof = unity.Resolve<UnitOfWork<scmwmsContext>>();
            foreach (var t in typeDic)
            {
                var crud = unity.Resolve<CrudRepository>();
                crud.Type = t.Key;
                crud.Delete(t.Value, vals);
            }
            uof.Commit();
        }


        /// <summary>
        /// 读取用户权限表中，对应字段的查询条件，组合为ConditionItem返回。
        /// 注【查询时若是数组为空将会过滤此条件】
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="types">Dictionary key:RIGHT_TYPE val: 表字段名</param>
        /// <returns></returns>
        public static List<ConditionItem> GetUserAuthorityCondition(IWmsWorkContext unity, Dictionary<string, string> types)
        {
            // Null or empty types give an empty list, which adds no restriction.
            List<ConditionItem> conditions = new List<ConditionItem>();
            if (types != null && types.Count > 0)
            {
                var user = unity.Resolve<UserInfo>();
                KeyValuePair<string, object> Default = new KeyValuePair<string, object>();
                foreach (var type in types)
                {
                    // A user with full authority for a right type adds no condition for it, so
                    // only restricted rights narrow the query.
                    if (!user.IsAuthorityAll(type.Key))
                    {
                        // GetListRight returns a pair of column name and allowed values. A default
                        // pair means the user has no list for that type, and no condition is
                        // added.
                        var li = user.GetListRight(type.Key);
                        if (!li.Equals(Default))
                        {
                            // The three conditions share the right type as OrGroup, so the column
                            // may hold an allowed value, be null or be empty, and rows without a
                            // value stay visible. The column is the dictionary's value, or the
                            // pair's key when that value is empty.
                            conditions.Add(new ConditionItem
                            {
                                Field = string.IsNullOrEmpty(type.Value) ? li.Key : type.Value,
                                Method = QueryMethod.Contains,
                                Value = li.Value,
                                OrGroup = type.Key
                            });

                            // 查询字段为空值的填写值
                            conditions.Add(new ConditionItem
                            {
                                Field = string.IsNullOrEmpty(type.Value) ? li.Key : type.Value,
                                Method = QueryMethod.Equal,
                                Value = null,
                                OrGroup = type.Key
                            });
                            conditions.Add(new ConditionItem
                            {
                                Field = string.IsNullOrEmpty(type.Value) ? li.Key : type.Value,
                                Method = QueryMethod.Equal,
                                Value = string.Empty,
                                OrGroup = type.Key
                            });

                        }
                    }

                }
            }
            return conditions;
        }

        /// <summary>
        /// Returns right values as an array: { "Y" } for full authority, the allowed values
        /// otherwise, and null when the user has no list. Values stored as a type other than
        /// string[] also give null through the as cast.
        /// </summary>
        public static string[] GetUserAuthorityToArray(IWmsWorkContext unity, string type)
        {
            UserInfo user = unity.Resolve<UserInfo>();

            KeyValuePair<string, object> Default = new KeyValuePair<string, object>();

            if (user.IsAuthorityAll(type))
            {
                return new string[] { "Y" };
            }
            else
            {
                var li = user.GetListRight(type);
                if (!li.Equals(Default))
                {
                    return (li.Value as string[]);
                }
                else
                {
                    return null;
                }
            }
        }
        /// <summary>
        /// 读取用户权限表中，对应字段的查询条件，组合为ConditionItem返回。
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="types">字段类型 对应用户权限表（OPERATOR_RIGHT）RIGHT_TYPE</param>
        /// <returns></returns>
        public static List<ConditionItem> GetUserAuthorityCondition(IWmsWorkContext unity, params string[] types)
        {
            if (types != null)
            {
                // Each type uses the pair's own column name, since the dictionary values are null.
                // A duplicate type makes ToDictionary throw, and a null array gives no conditions.
                return GetUserAuthorityCondition(unity, types.ToDictionary(n => n, n => (string)null));
            }
            return new List<ConditionItem>();

        }

        /// <summary>
        /// The login user's data rights on TSource as a SQL condition without a leading AND, empty when
        /// nothing limits the user: GetUserAuthorityCondition for each right (owner, customer, vendor,
        /// carrier) whose column TSource has, written by the search's SQL writer. searchAllOwner leaves
        /// the owner right out.
        /// </summary>
        public static StringBuilder FilterDataByUserIdentity<TDestination, TSource>(SearchParameters searchParameters, string mercyType, string terminal = "PC", bool searchAllOwner = false)
        {
            // Only rights whose column exists on TSource are kept, and searchAllOwner drops the
            // owner right, so an entity without OWNER_ID is never filtered by owner.
            var rights = new Dictionary<string, string>
            {
                { SCM.RoleManage.DTO.CommonConst.OWNER, "OWNER_ID" },
                { SCM.RoleManage.DTO.CommonConst.CUSTOMER, "CUSTOMER_ID" },
                { SCM.RoleManage.DTO.CommonConst.VENDOR, "VENDOR_ID" },
                { SCM.RoleManage.DTO.CommonConst.CARRIER, "CARRIER_ID" }
            }.Where(r => typeof(TSource).GetProperty(r.Value) != null && !(searchAllOwner && r.Key == SCM.RoleManage.DTO.CommonConst.OWNER))
             .ToDictionary(r => r.Key, r => r.Value);
            var search = new SearchParameters();
            // A new SearchParameters holds only the right conditions; the user comes from the
            // current work context of QuantumContexts, not from an argument.
            search.QueryModel.Items.AddRange(GetUserAuthorityCondition(Quantum.Framework.QuantumContexts.Context.CurrentWorkContext as IWmsWorkContext, rights));
            return new StringBuilder(search.GetSqlWhere());
        }


        #region 数量求和
        public static Dictionary<string, decimal> DataColsSum<TModel>(
            IWmsWorkContext unity,
            SearchParameters queryparameters, List<string> colNames,
            int dataMaxcount = 9999) where TModel : class, new()
        {
            // The caller's conditions are copied item by item into new parameters, so changing the
            // page size here leaves the caller's paging as it was.
            SearchParameters para = new SearchParameters();
            CrudRepository<TModel> data = unity.Resolve<CrudRepository<TModel>>();
            queryparameters.QueryModel.Items.ForEach(f =>
            {
                para.QueryModel.Items.Add(
                    new ConditionItem()
                    {
                        Field = f.Field,
                        Method = f.Method,
                        OrGroup = f.OrGroup,
                        Prefix = f.Prefix,
                        Value = f.Value
                    });
            });
            // Only the first dataMaxcount rows, 9999 by default, are summed, and no total count is
            // asked for.
            para.PageInfo.PageSize = dataMaxcount;
            para.PageInfo.IsGetTotalCount = false;
            Dictionary<string, decimal> sumDic = new Dictionary<string, decimal>();

            var ls = data.GetByPage(para).ToList();
            System.Reflection.PropertyInfo[] props = typeof(TModel).GetProperties();
            foreach (var l in ls)
            {
                // Each listed column is summed over the rows by parsing its text as decimal,
                // skipping values that are null, empty or not numbers. For example, values "1.5",
                // null and "2" give 3.5. A column with no parsable value is missing from the
                // result rather than 0.
                foreach (var prop in props.Where(f => colNames.Contains(f.Name)))
                {
                    object val = prop.GetValue(l, null);

                    decimal num = 0;
                    if (val != null && !string.IsNullOrEmpty(val.ToString()) && decimal.TryParse(val.ToString(), out num))
                    {
                        if (sumDic.ContainsKey(prop.Name))
                        {
                            sumDic[prop.Name] += num;
                        }
                        else
                        {
                            sumDic.Add(prop.Name, num);
                        }
                    }
                }
            }
            return sumDic;
        }
        #endregion

    /// <summary>
    /// 根据当前指定类型DTO对用户信息赋值字段置空
    /// </summary>
    /// <typeparam name="T">根据当前指定类型DTO</typeparam>
    /// <param name="Dto"></param>
        /// <summary>
        /// Sets the named properties of obj back to their default (null or 0).
        /// </summary>
        public static void ClearProperties<T>(T obj, params string[] fields)
        {
            // A null fields array clears nothing, and a null obj makes every lookup null, so
            // nothing happens; names that do not exist or are read-only are skipped.
            foreach (var field in fields ?? new string[0])
            {
                var property = obj?.GetType().GetProperty(field);
                if (property != null && property.CanWrite)
                {
                    // Value types get a new default instance, such as 0 or false, while reference
                    // types get null; nullable types end up null as well.
                    property.SetValue(obj, property.PropertyType.IsValueType ? Activator.CreateInstance(property.PropertyType) : null);
                }
            }
        }

        public static void ClearInDtoUserInfo<T>(T Dto)
        {
            // Uses the static type T, not the runtime type, to find the properties.
            ClearInDtoUserInfo(Dto, typeof(T));
        }

        /// <summary>
        /// 根据当前指定类型DTO对用户信息赋值字段置空
        /// </summary>
        /// <param name="data"></param>
        /// <param name="type"></param>
        public static void ClearInDtoUserInfo(object data, Type type)
        {
            // Only the four audit properties are cleared: creator, creation date, updater and
            // update date.
            var rs = type.GetProperties().Where(w => new string[] { "CREATED_BY", "CREATED_DATE", "UPDATED_BY", "UPDATED_DATE" }.Contains(w.Name)).ToList();
            foreach (var r in rs)
            {
                r.SetValue(data, null);
            }
        }

        /// <summary>
        /// 根据字段集合，清除指定DTO值
        /// </summary>
        /// <param name="data"></param>
        /// <param name="type"></param>
        /// <param name="fields"></param>
        public static void ClearDtoInfoByFields(object data, Type type, List<string> fields)
        {
            // A null or empty field list leaves the object unchanged.
            if (fields == null || !fields.Any())
            {
                return;
            }

            // Properties come from the given type, so names it does not declare are ignored; each
            // match is set to null.
            var rs = type.GetProperties().Where(w => fields.Contains(w.Name)).ToList();
            foreach (var r in rs)
            {
                r.SetValue(data, null);
            }
        }

        /// <summary>
        /// 将方法转化为无参，已传参数的Action
        /// </summary>
        /// <typeparam name="T1"></typeparam>
        /// <param name="action"></param>
        /// <param name="arg1"></param>
        /// <returns></returns>
        public static Action ToAction<T1>(Action<T1> action, T1 arg1)
        {
            // The argument is captured when the action is built. For a reference argument, changes
            // made to that object before the call are seen.
            return () =>
            {
                action(arg1);
            };
        }

        /// <summary>
        /// 将方法转化为无参，已传参数的Action
        /// </summary>
        /// <typeparam name="T1"></typeparam>
        /// <param name="action"></param>
        /// <param name="arg1"></param>
        /// <returns></returns>
        public static Action ToAction<T1, T2>(Action<T1, T2> action, T1 arg1, T2 arg2)
        {
            // Both arguments are captured the same way.
            return () =>
            {
                action(arg1, arg2);
            };
        }

        /// <summary>
        /// 在同一事务中依次执行保存操作
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="saves"></param>
        public static void Save(IWmsWorkContext unity, params Action[] saves)
        {
            var uof = unity.Resolve<UnitOfWork<scmwmsContext>>();
            // The transaction is begun on the same context the unit of work commits through.
            using (var tran = uof.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
            {
                try
                {
                    // The actions run in order, with the unit of work committed after each. If any
                    // action or commit throws, the transaction is rolled back, the exception is
                    // rethrown and later actions do not run; an empty saves array commits an empty
                    // transaction.
                    foreach (var save in saves)
                    {
                        save();
                        uof.Commit();
                    }
                    tran.Commit();
                }
                catch (Exception)
                {
                    tran.Rollback();
                    throw;
                }
            }
        }

        /// <summary>
        /// The query of the lines of several documents: per document its own key OrGroup ("KeyOrGroup,i", as
        /// BuildKeyOrGroupSearchParameters keys them) with idField equal to its Id and, when it lists LineIds, lineIdField in them;
        /// at most 9999 rows, as BuildSearchParameters(params ConditionItem[]).
        /// </summary>
        public static SearchParameters BuildSearchParameters(List<SCM.WMS7.DTO.Api.SearchDetailParameter> parameters, string idField, string lineIdField)
        {
            // Conditions sharing a key belong to one document. For document A with LineIds [1, 2]
            // and document B with none, "KeyOrGroup,0" gets idField = A and lineIdField in [1, 2],
            // and "KeyOrGroup,1" gets only idField = B, with no line restriction.
            var items = new List<ConditionItem>();
            var i = 0;
            // parameters must not be null, since it is enumerated directly.
            foreach (var item in parameters)
            {
                var key = $"KeyOrGroup,{i++}";
                items.Add(new ConditionItem { Field = idField, Method = QueryMethod.Equal, Value = item.Id, OrGroup = key });
                if (item.LineIds != null && item.LineIds.Count > 0)
                {
                    items.Add(new ConditionItem { Field = lineIdField, Method = QueryMethod.In, Value = item.LineIds, OrGroup = key });
                }
            }
            return BuildSearchParameters(items.ToArray());
        }

        /// <summary>
        /// 构建复杂or条件OrGroup查询
        /// buildOrCondtion T为具体类型，string为key值构成用以区分不同数据OrGroup,返回值为ConditionItem[]
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="data"></param>
        /// <param name="buildOrCondtion"></param>
        /// <returns></returns>
        public static SearchParameters BuildKeyOrGroupSearchParameters<T>(IList<T> data, Func<T, string, ConditionItem[]> buildOrCondtion)
        {
            if (data == null)
            {
                // A null list returns null rather than empty parameters.
                return null;
            }
            // BuildSearchParameters is given the item count before any condition is added. Each
            // item's conditions are tagged with its zero-based index key, and the delegate returns
            // an array, so one item can contribute several conditions or none.
            SearchParameters sp = BuildSearchParameters(data.Count);
            int i = 0;
            foreach (var a in data)
            {
                string key = $"KeyOrGroup,{i++}";
                sp.QueryModel.Items.AddRange(buildOrCondtion(a, key));
            }
            return sp;
        }

        /// <summary>
        /// The same key OrGroup search, each item giving an Equal condition per field with the value
        /// getValue(field, item); needGroup leaves out items whose values repeat an earlier item's.
        /// </summary>
        public static SearchParameters BuildKeyOrGroupSearchParameters<T>(IEnumerable<T> data, Func<string, T, object> getValue, bool needGroup, params string[] fields)
        {
            if (data == null)
            {
                return null;
            }
            // The sequence is read once into a list, because the builder needs its count.
            var items = data.ToList();
            var seen = new HashSet<string>();
            return BuildKeyOrGroupSearchParameters(items, (a, key) =>
            {
                var values = fields.Select(f => getValue(f, a)).ToArray();
                // With needGroup, each item's values are joined as text, and an item whose text
                // was already seen contributes no conditions but still uses up its index. So items
                // (A,1), (A,1), (B,2) fill only "KeyOrGroup,0" and "KeyOrGroup,2".
                // Convert.ToString turns null into an empty string, so null and "" count as equal.
                if (needGroup && !seen.Add(string.Join("|^|", values.Select(v => Convert.ToString(v)))))
                {
                    return new ConditionItem[0];
                }
                // Each field gets an Equal condition with its value, all under the item's key.
                return fields.Select((f, j) => new ConditionItem(f, QueryMethod.Equal, values[j]) { OrGroup = key }).ToArray();
            });
        }
    }
}
