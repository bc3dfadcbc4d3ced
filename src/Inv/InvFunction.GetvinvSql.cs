/*
 * Builds the filter-and-ordering text for a manual inventory allocation query and passes it to the
 * outbound SQL template for the search model's owner and SKU. SetGetvinvSql adds one " AND ..."
 * fragment for each filled-in field of the search model, and most string values go through
 * SqlValue first. It then adds required-empty conditions taken from a system setting, a
 * positive-available-quantity condition and an optional ORDER BY built from a rotation rule.
 * CheckAfterFlag is a separate guard that rejects a transfer whose TR_UDF10 already holds the
 * Confirmed status name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using Dapper;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Inv
{
    /// <summary>
    /// 库存功能：第三方接口调用的常用功能放在此处
    /// </summary>
    public partial class InvFunction:BaseService
    {
        /// <summary>
        /// Returns the full query text from DBSql.GetOutBoundSql. Blank fields add no filter, so a
        /// model with only OWNER_ID and SKU_ID set gets just the available-quantity condition plus
        /// any rotation ordering. The setting check can throw BusinessException before any SQL is
        /// produced.
        /// </summary>
        public string SetGetvinvSql(vinventory searchModel, string rotationRuleID, IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork)
        {
            // Every fragment begins with " AND ", so the text only forms valid SQL when appended
            // after a condition that the template already supplies.
            string getinvsql = "";
            if (!string.IsNullOrEmpty(searchModel.LOT))
            {
                // Lot, key lot and location are filtered by exact match on the inventory table
                // itself, not on the lot attribute table.
                getinvsql += string.Format(" AND INV_LOT_LOC_LPN_CASE.LOT = '{0}' ", SqlValue(searchModel.LOT));
            }
            if (!string.IsNullOrEmpty(searchModel.KEY_LOT))
            {
                getinvsql += string.Format(" AND INV_LOT_LOC_LPN_CASE.KEY_LOT = '{0}' ", SqlValue(searchModel.KEY_LOT));
            }
            if (!string.IsNullOrEmpty(searchModel.LOC))
            {
                getinvsql += string.Format(" AND INV_LOT_LOC_LPN_CASE.LOC = '{0}' ", SqlValue(searchModel.LOC));
            }
            // LPN and case use CommonMethod.CheckIsNull rather than string.IsNullOrEmpty to decide
            // whether the filter applies.
            if (!CommonMethod.CheckIsNull(searchModel.LPN_ID))
            {
                getinvsql += string.Format(" AND INV_LOT_LOC_LPN_CASE.LPN_ID = '{0}' ", SqlValue(searchModel.LPN_ID));
            }
            if (!CommonMethod.CheckIsNull(searchModel.CASE_ID))
            {
                getinvsql += string.Format(" AND INV_LOT_LOC_LPN_CASE.CASE_ID = '{0}' ", SqlValue(searchModel.CASE_ID));
            }

            #region 系统采用标准批属性查询
            {
                if (!string.IsNullOrEmpty(searchModel.LOT_ATTR01))
                {
                    getinvsql += string.Format(" AND LOT_ATTRIBUTE.LOT_ATTR01 = '{0}' ", SqlValue(searchModel.LOT_ATTR01));
                }
                if (!string.IsNullOrEmpty(searchModel.LOT_ATTR02))
                {
                    getinvsql += string.Format(" AND LOT_ATTRIBUTE.LOT_ATTR02 = '{0}' ", SqlValue(searchModel.LOT_ATTR02));
                }
                if (!string.IsNullOrEmpty(searchModel.LOT_ATTR03))
                {
                    getinvsql += string.Format(" AND LOT_ATTRIBUTE.LOT_ATTR03 = '{0}' ", SqlValue(searchModel.LOT_ATTR03));
                }
                if (!string.IsNullOrEmpty(searchModel.LOT_ATTR04))
                {
                    getinvsql += string.Format(" AND LOT_ATTRIBUTE.LOT_ATTR04 = '{0}' ", SqlValue(searchModel.LOT_ATTR04));
                }
                if (!string.IsNullOrEmpty(searchModel.LOT_ATTR05))
                {
                    getinvsql += string.Format(" AND LOT_ATTRIBUTE.LOT_ATTR05 = '{0}' ", SqlValue(searchModel.LOT_ATTR05));
                }
                if (!string.IsNullOrEmpty(searchModel.LOT_ATTR06))
                {
                    getinvsql += string.Format(" AND LOT_ATTRIBUTE.LOT_ATTR06 = '{0}' ", SqlValue(searchModel.LOT_ATTR06));
                }
                if (!string.IsNullOrEmpty(searchModel.LOT_ATTR07))
                {
                    getinvsql += string.Format(" AND LOT_ATTRIBUTE.LOT_ATTR07 = '{0}' ", SqlValue(searchModel.LOT_ATTR07));
                }
                if (!string.IsNullOrEmpty(searchModel.LOT_ATTR08))
                {
                    getinvsql += string.Format(" AND LOT_ATTRIBUTE.LOT_ATTR08 = '{0}' ", SqlValue(searchModel.LOT_ATTR08));
                }
                if (!string.IsNullOrEmpty(searchModel.LOT_ATTR09))
                {
                    getinvsql += string.Format(" AND LOT_ATTRIBUTE.LOT_ATTR09 = '{0}' ", SqlValue(searchModel.LOT_ATTR09));
                }
                if (!string.IsNullOrEmpty(searchModel.LOT_ATTR10))
                {
                    getinvsql += string.Format(" AND LOT_ATTRIBUTE.LOT_ATTR10 = '{0}' ", SqlValue(searchModel.LOT_ATTR10));
                }
                if (!string.IsNullOrEmpty(searchModel.LOT_ATTR11))
                {
                    getinvsql += string.Format(" AND LOT_ATTRIBUTE.LOT_ATTR11 = '{0}' ", SqlValue(searchModel.LOT_ATTR11));
                }
                if (!string.IsNullOrEmpty(searchModel.LOT_ATTR12))
                {
                    getinvsql += string.Format(" AND LOT_ATTRIBUTE.LOT_ATTR12 = '{0}' ", SqlValue(searchModel.LOT_ATTR12));
                }
                if (!string.IsNullOrEmpty(searchModel.LOT_ATTR13))
                {
                    getinvsql += string.Format(" AND LOT_ATTRIBUTE.LOT_ATTR13 = '{0}' ", SqlValue(searchModel.LOT_ATTR13));
                }
                if (!string.IsNullOrEmpty(searchModel.LOT_ATTR14))
                {
                    getinvsql += string.Format(" AND LOT_ATTRIBUTE.LOT_ATTR14 = '{0}' ", SqlValue(searchModel.LOT_ATTR14));
                }
                if (!string.IsNullOrEmpty(searchModel.LOT_ATTR15))
                {
                    getinvsql += string.Format(" AND LOT_ATTRIBUTE.LOT_ATTR15 = '{0}' ", SqlValue(searchModel.LOT_ATTR15));
                }
                if (!string.IsNullOrEmpty(searchModel.LOT_ATTR16))
                {
                    getinvsql += string.Format(" AND LOT_ATTRIBUTE.LOT_ATTR16 = '{0}' ", SqlValue(searchModel.LOT_ATTR16));
                }
                if (!string.IsNullOrEmpty(searchModel.LOT_ATTR17))
                {
                    getinvsql += string.Format(" AND LOT_ATTRIBUTE.LOT_ATTR17 = '{0}' ", SqlValue(searchModel.LOT_ATTR17));
                }
                if (!string.IsNullOrEmpty(searchModel.LOT_ATTR18))
                {
                    getinvsql += string.Format(" AND LOT_ATTRIBUTE.LOT_ATTR18 = '{0}' ", SqlValue(searchModel.LOT_ATTR18));
                }
                if (!string.IsNullOrEmpty(searchModel.LOT_ATTR19))
                {
                    getinvsql += string.Format(" AND LOT_ATTRIBUTE.LOT_ATTR19 = '{0}' ", SqlValue(searchModel.LOT_ATTR19));
                }
                if (!string.IsNullOrEmpty(searchModel.LOT_ATTR20))
                {
                    getinvsql += string.Format(" AND LOT_ATTRIBUTE.LOT_ATTR20 = '{0}' ", SqlValue(searchModel.LOT_ATTR20));
                }
                if (!string.IsNullOrEmpty(searchModel.LOT_ATTR21))
                {
                    getinvsql += string.Format(" AND LOT_ATTRIBUTE.LOT_ATTR21 = '{0}' ", SqlValue(searchModel.LOT_ATTR21));
                }
                if (!string.IsNullOrEmpty(searchModel.LOT_ATTR22))
                {
                    getinvsql += string.Format(" AND LOT_ATTRIBUTE.LOT_ATTR22 = '{0}' ", SqlValue(searchModel.LOT_ATTR22));
                }
                if (!string.IsNullOrEmpty(searchModel.LOT_ATTR23))
                {
                    getinvsql += string.Format(" AND LOT_ATTRIBUTE.LOT_ATTR23 = '{0}' ", SqlValue(searchModel.LOT_ATTR23));
                }
                if (!string.IsNullOrEmpty(searchModel.LOT_ATTR24))
                {
                    getinvsql += string.Format(" AND LOT_ATTRIBUTE.LOT_ATTR24 = '{0}' ", SqlValue(searchModel.LOT_ATTR24));
                }
                if (!string.IsNullOrEmpty(searchModel.LOT_ATTR25))
                {
                    getinvsql += string.Format(" AND LOT_ATTRIBUTE.LOT_ATTR25 = '{0}' ", SqlValue(searchModel.LOT_ATTR25));
                }

                // Attributes 26 and 27 are added whenever they are non-null and are formatted
                // directly into the text, without SqlValue.
                if (searchModel.LOT_ATTR26 != null)
                {
                    getinvsql += string.Format(" AND LOT_ATTRIBUTE.LOT_ATTR26 = '{0}' ", searchModel.LOT_ATTR26);
                }
                if (searchModel.LOT_ATTR27 != null)
                {
                    getinvsql += string.Format(" AND LOT_ATTRIBUTE.LOT_ATTR27 = '{0}' ", searchModel.LOT_ATTR27);
                }
                // For attributes 28 to 30, a zero or negative value is treated like null, so
                // LOT_ATTR28 = 0 adds no filter at all.
                if (searchModel.LOT_ATTR28 != null && searchModel.LOT_ATTR28 > 0)
                {
                    getinvsql += string.Format(" AND LOT_ATTRIBUTE.LOT_ATTR28 = '{0}' ", searchModel.LOT_ATTR28);
                }
                if (searchModel.LOT_ATTR29 != null && searchModel.LOT_ATTR29 > 0)
                {
                    getinvsql += string.Format(" AND LOT_ATTRIBUTE.LOT_ATTR29 = '{0}' ", searchModel.LOT_ATTR29);
                }
                if (searchModel.LOT_ATTR30 != null && searchModel.LOT_ATTR30 > 0)
                {
                    getinvsql += string.Format(" AND LOT_ATTRIBUTE.LOT_ATTR30 = '{0}' ", searchModel.LOT_ATTR30);
                }

                if (!string.IsNullOrEmpty(searchModel.FACTORY_CODE))
                {
                    getinvsql += string.Format(" AND LOT_ATTRIBUTE.FACTORY_CODE = '{0}' ", SqlValue(searchModel.FACTORY_CODE));
                }
                if (!string.IsNullOrEmpty(searchModel.STORAGE_LOCATION))
                {
                    getinvsql += string.Format(" AND LOT_ATTRIBUTE.STORAGE_LOCATION = '{0}' ", SqlValue(searchModel.STORAGE_LOCATION));
                }
                // Pack is matched on the SKU table, so the template's query must expose SKU under
                // that name.
                if (!string.IsNullOrEmpty(searchModel.PACK_ID))
                {
                    getinvsql += string.Format(" AND SKU.PACK_ID = '{0}' ", SqlValue(searchModel.PACK_ID));
                }

                //日期格式
                string produceDate = CommonMethod.GetModelFieldValue(searchModel, "PRODUCE_DATE", false);
                // Dates are read by property name as strings. Produce date is a lower bound, so a
                // value of 2020-01-01 keeps lots produced on or after it.
                if (!string.IsNullOrEmpty(produceDate))
                {
                    getinvsql += string.Format(" AND LOT_ATTRIBUTE.PRODUCE_DATE >= '{0}' ", SqlValue(produceDate));
                }
                string expirteDate = CommonMethod.GetModelFieldValue(searchModel, "EXPIRE_DATE", false);
                // Expire date is an upper bound, which keeps lots that expire on or before the
                // given value.
                if (!string.IsNullOrEmpty(expirteDate))
                {
                    getinvsql += string.Format(" AND LOT_ATTRIBUTE.EXPIRE_DATE <= '{0}' ", SqlValue(expirteDate));
                }
                string receiptDate = CommonMethod.GetModelFieldValue(searchModel, "RECEIPT_DATE", false);
                // Receipt date uses exact equality, unlike the two range filters above.
                if (!string.IsNullOrEmpty(receiptDate))
                {
                    getinvsql += string.Format(" AND LOT_ATTRIBUTE.RECEIPT_DATE = '{0}' ", SqlValue(receiptDate));
                }
                if (!string.IsNullOrEmpty(searchModel.EXTERNAL_LOT))
                {
                    getinvsql += string.Format(" AND LOT_ATTRIBUTE.EXTERNAL_LOT = '{0}' ", SqlValue(searchModel.EXTERNAL_LOT));
                }
                if (!string.IsNullOrEmpty(searchModel.SKU_PROPERTY))
                {
                    getinvsql += string.Format(" AND LOT_ATTRIBUTE.SKU_PROPERTY = '{0}' ", SqlValue(searchModel.SKU_PROPERTY));
                }

                //获取批属性非空字段
                CacheSysSetting _CacheSysSetting = new CacheSysSetting(unity);
                // The setting's VALUE is a comma-separated list of lot attribute property names. A
                // missing setting or a blank value skips this whole step.
                sys_setting _BACTH_PROPERTY = _CacheSysSetting.GetSetting("SYS-10145");
                if (_BACTH_PROPERTY != null && !string.IsNullOrWhiteSpace(_BACTH_PROPERTY.VALUE))
                {
                    // Entries are not trimmed, so each one must match a property name exactly,
                    // including case.
                    List<string> batch = _BACTH_PROPERTY.VALUE.Split(',').ToList();
                    List<PropertyInfo> properties = searchModel.GetType().GetProperties().ToList();
                    foreach (var settingValue in batch)
                    {
                        // A name that does not start with LOT_ATTR, or that is not a property of
                        // the search model's type, stops the build with a BusinessException that
                        // quotes the name.
                        if (!settingValue.StartsWith("LOT_ATTR") || !properties.Exists(x => x.Name == settingValue))
                        {
                            throw new BusinessException(StringExtensions.FormatStr(C.R("InvFunction_00005"), settingValue));
                        }
                        // Only listed attributes the caller left blank get the extra condition.
                        // For a value of "LOT_ATTR03,LOT_ATTR05" with LOT_ATTR03 = "A" and
                        // LOT_ATTR05 empty, only LOT_ATTR05 is constrained here, while LOT_ATTR03
                        // already has its equality filter.
                        if (string.IsNullOrWhiteSpace(CommonMethod.GetModelFieldValue(searchModel, settingValue, false)))
                        {
                            // A blank attribute in the request matches only stock whose column is
                            // an empty string or NULL, so lots carrying any value for that
                            // attribute are excluded.
                            getinvsql = getinvsql + " AND (LOT_ATTRIBUTE." + settingValue + " = '' OR LOT_ATTRIBUTE." + settingValue + " IS NULL)";
                        }
                    }
                }
            }
            #endregion

            //可用库存sql
            getinvsql += " AND (INV_LOT_LOC_LPN_CASE.INV_QTY-INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY-INV_LOT_LOC_LPN_CASE.PICKED_QTY-INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY-INV_LOT_LOC_LPN_CASE.TAKEUP_QTY-INV_LOT_LOC_LPN_CASE.HOLD_QTY) >0";

            //组合分配、上架策略
            string rotationRuleSql = "";
            // By this point the available-quantity condition has been appended: INV_QTY minus
            // allocated, picked, putaway, takeup and hold quantities must exceed zero. For example
            // 100-20-10-0-5-15 = 50 keeps the row, and a hold of 65 gives 0 and drops it.
            if (!string.IsNullOrEmpty(rotationRuleID))
            {
                rotationRuleSql = CommonMethod.RotationRuleList2Sql(CacheMethod.GetRotationRuleDetailList(rotationRuleID, unity));
            }

            // The ORDER BY is added only when the cached rule details produce non-empty text. An
            // unknown or empty rule therefore leaves the result unordered rather than failing.
            if (!string.IsNullOrEmpty(rotationRuleSql))
            {
                rotationRuleSql = string.Format(" ORDER BY {0}", rotationRuleSql);
            }
            // The ordering is concatenated after all the AND conditions because ORDER BY must come
            // last in the text the template receives.
            var getinvstractgy = DBSql.GetOutBoundSql("GETMANUALALLOCATE", _unitofWork.DataContext.Database, searchModel.OWNER_ID, searchModel.SKU_ID, getinvsql + rotationRuleSql);
            return getinvstractgy;
        }

        /// <summary>
        /// 转义拼入SQL字符串的值
        /// </summary>
        private static string SqlValue(object value)
        {
            // Doubles backslashes first and then single quotes, so a'b\c becomes a''b\\c. Doing
            // the quotes first would give the same result here, since neither replacement produces
            // the other's character. A null input returns null, which string.Format renders as an
            // empty string between the quotes.
            return value?.ToString()?.Replace("\\", "\\\\").Replace("'", "''");
        }

        /// <summary>
        /// 检查单据提交后标记，判断是否允许对已提交单据继续做确认过账操作。
        /// </summary>
        /// <param name="transferModel"></param>
        private void CheckAfterFlag(inv_transfer transferModel)
        {
            // The comparison is against the enum member's name as a string, so TR_UDF10 must hold
            // exactly "Confirmed" for the transfer to be rejected.
            if (InvTransferStatus.Confirmed.ToString() == transferModel.TR_UDF10)
            {
                throw new BusinessException(C.R("InvFunction_00006"));
            }
        }
    }
}
