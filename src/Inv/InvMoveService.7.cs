/*
 * Turns putaway rule details into a dictionary of active check flags and into an SQL filter
 * fragment on the LOCATION table, and evaluates a list of rule objects as a boolean expression
 * against a list of models. GetPutawayRuleCondition passes every text value through EscapeSqlValue
 * before quoting it. CheckPutawayRuleConstraint reads the rule fields by reflection and walks the
 * rules in list order. It builds one expression per rule segment through
 * CommonMethod.ScreenListWhere, merges segments with CommonMethod.ExpreLogic, and finally runs the
 * compiled result over the models.
 */
using AutoMapper.Configuration.Annotations;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using SCM.Contract.Common;
using SCM.Contract.WebWork;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace SCM.WMS7.Service.Inv
{
    public partial class InvMoveService : IInvMoveService
    {
        /// <summary>
        /// 获取上架规则条件
        /// </summary> 
        private Dictionary<string, string> GetLocRuleDic(putaway_rule_detail item)
        {
            // Keys match the rule detail's column names. Flag values are stored as the literal
            // "Y", and quantities as their decimal string.
            Dictionary<string, string> ruleDic = new Dictionary<string, string>();
            // Only a flag equal to "Y" produces an entry; any other value, including "N", leaves
            // the key out, so callers must test for the key and not for its value.
            if (item.IS_EMPTY_LOC == "Y")
            {
                ruleDic.Add("IS_EMPTY_LOC", item.IS_EMPTY_LOC);//整件空储位
            }
            if (item.IS_MERGE_LOC == "Y")
            {
                ruleDic.Add("IS_MERGE_LOC", item.IS_MERGE_LOC);//混件空储位
            }
            if (item.IS_FORBID_MIXSKU == "Y")
            {
                ruleDic.Add("IS_FORBID_MIXSKU", item.IS_FORBID_MIXSKU);//禁止混 SKU
            }
            if (item.IS_FORBID_MIXLOT == "Y")
            {
                ruleDic.Add("IS_FORBID_MIXLOT", item.IS_FORBID_MIXLOT);//禁止混 LOT
            }
            if (item.IS_SAME_SKU == "Y")
            {
                ruleDic.Add("IS_SAME_SKU", item.IS_SAME_SKU);//相同 SKU
            }
            if (item.IS_SAME_LOT.Equals("Y"))
            {
                ruleDic.Add("IS_SAME_LOT", item.IS_SAME_LOT);//相同 LOT
            }
            if (item.IS_SAME_SKUCALSS.Equals("Y"))
            {
                ruleDic.Add("IS_SAME_SKUCALSS", item.IS_SAME_SKUCALSS);//相同 SKU 类型
            }
            if (item.IS_SAME_SKUGOUP.Equals("Y"))
            {
                ruleDic.Add("IS_SAME_SKUGOUP", item.IS_SAME_SKUGOUP);//相同 SKU 组
            }
            if (item.IS_SKU_KINDS_CHECK.Equals("Y"))
            {
                ruleDic.Add("IS_SKU_KINDS_CHECK", item.IS_SKU_KINDS_CHECK);//SKU 种数
            }
            if (item.IS_LOT_KINDS_CHECK.Equals("Y"))
            {
                ruleDic.Add("IS_LOT_KINDS_CHECK", item.IS_LOT_KINDS_CHECK);//LOT 种数
            }
            if (item.IS_SKUCLASS_KINDS_CHECK.Equals("Y"))
            {
                ruleDic.Add("IS_SKUCLASS_KINDS_CHECK", item.IS_SKUCLASS_KINDS_CHECK);//SKU 类型种数
            }
            if (item.IS_SKUGROUP_KINDS_CHECK.Equals("Y"))
            {
                ruleDic.Add("IS_SKUGROUP_KINDS_CHECK", item.IS_SKUGROUP_KINDS_CHECK);//SKU 组种数
            }
            // Kinds quantities are added only when greater than zero. A zero quantity means no
            // limit and produces no key, so SKU_KINDS_QTY of 3 yields the entry "SKU_KINDS_QTY" →
            // "3".
            if (item.SKU_KINDS_QTY > 0)
            {
                ruleDic.Add("SKU_KINDS_QTY", item.SKU_KINDS_QTY.ToString());//SKU 种数数量
            }
            if (item.LOT_KINDS_QTY > 0)
            {
                ruleDic.Add("LOT_KINDS_QTY", item.LOT_KINDS_QTY.ToString());//LOT 种数数量
            }
            if (item.IS_LPN_TYPE_CHECK.Equals("Y"))
            {
                ruleDic.Add("IS_LPN_TYPE_CHECK", item.IS_LPN_TYPE_CHECK);//箱类型
            }
            if (item.IS_LPN_CHECK.Equals("Y"))
            {
                ruleDic.Add("IS_LPN_CHECK", item.IS_LPN_CHECK);//LPN 数量
            }
            if (item.IS_CASE_CHECK.Equals("Y"))
            {
                ruleDic.Add("IS_CASE_CHECK", item.IS_CASE_CHECK);//件数
            }
            if (item.IS_QTY_CHECK.Equals("Y"))
            {
                ruleDic.Add("IS_QTY_CHECK", item.IS_QTY_CHECK);//数量
            }
            if (item.IS_SIZE_CHECK.Equals("Y"))
            {
                ruleDic.Add("IS_SIZE_CHECK", item.IS_SIZE_CHECK);//尺寸
            }
            if (item.IS_VOLUME_CHECK.Equals("Y"))
            {
                ruleDic.Add("IS_VOLUME_CHECK", item.IS_VOLUME_CHECK);//体积
            }
            if (item.IS_WEIGHT_CHECK.Equals("Y"))
            {
                ruleDic.Add("IS_WEIGHT_CHECK", item.IS_WEIGHT_CHECK);//重量
            }
            // This flag alone is checked for null or empty before it is compared.
            if (!string.IsNullOrEmpty(item.IS_NULL_ZONE) && item.IS_NULL_ZONE.Equals("Y"))
            {
                ruleDic.Add("IS_NULL_ZONE", item.IS_NULL_ZONE);//存储类型为空
            }
            // If no flag is "Y" and both quantities are zero, the dictionary comes back empty.
            return ruleDic;
        }
        private string GetPutawayRuleCondition(putaway_rule_detail ptruledetail)
        {
            // Each set field appends one clause that starts with " AND". The result is meant to go
            // after an existing WHERE on LOCATION, and an empty string adds no filter.
            string putawayLocsql = string.Empty;
            //默认推荐储位
            if (!string.IsNullOrEmpty(ptruledetail.TO_LOC))
            {
                // Text values are escaped first and then wrapped in single quotes, so a value a'b
                // is sent as 'a''b'.
                putawayLocsql += " AND LOCATION.LOC =  '" + EscapeSqlValue(ptruledetail.TO_LOC) + "'";
            }
            //存储类型
            if (!string.IsNullOrEmpty(ptruledetail.TO_ZONE_ID))
            {
                // A comma-separated list becomes an IN list, so "Z1,Z2" yields ZONE_ID IN
                // ('Z1','Z2'). Escaping runs before the split, and it leaves commas untouched.
                putawayLocsql += "  AND LOCATION.ZONE_ID IN ('" + string.Join("','", EscapeSqlValue(ptruledetail.TO_ZONE_ID).Split(',').ToList()) + "')";
            }
            //储位用途
            if (!string.IsNullOrEmpty(ptruledetail.LOC_USAGE_SC))
            {
                putawayLocsql += "  AND LOCATION.LOC_USAGE_SC = '" + EscapeSqlValue(ptruledetail.LOC_USAGE_SC) + "'";
            }
            //储位类型
            if (!string.IsNullOrEmpty(ptruledetail.LOC_CATEGORY_SC))
            {
                putawayLocsql += "  AND LOCATION.LOC_CATEGORY_SC = '" + EscapeSqlValue(ptruledetail.LOC_CATEGORY_SC) + "'";
            }
            //储位操作
            if (!string.IsNullOrEmpty(ptruledetail.LOC_HANDLING_SC))
            {
                putawayLocsql += "  AND LOCATION.LOC_HANDLING_SC = '" + EscapeSqlValue(ptruledetail.LOC_HANDLING_SC) + "'";
            }
            //储位ABC
            if (!string.IsNullOrEmpty(ptruledetail.LOC_ABC_SC))
            {
                putawayLocsql += "  AND LOCATION.LOC_ABC_SC = '" + EscapeSqlValue(ptruledetail.LOC_ABC_SC) + "'";
            }
            //期望储位属性
            if (!string.IsNullOrEmpty(ptruledetail.LOC_PROPERTY))
            {
                putawayLocsql += "  AND LOCATION.LOC_FLAG = '" + EscapeSqlValue(ptruledetail.LOC_PROPERTY) + "'";
            }
            //指定储位组 
            if (!string.IsNullOrEmpty(ptruledetail.LOC_GROUP))
            {
                putawayLocsql += "  AND LOCATION.LOC_GROUP = '" + EscapeSqlValue(ptruledetail.LOC_GROUP) + "'";
            }
            //指定储位域
            if (!string.IsNullOrEmpty(ptruledetail.TO_AREA_ID))
            {
                // Area IDs are expanded through AREA_DETAIL into zone IDs, and this narrows
                // ZONE_ID again even when TO_ZONE_ID also added a zone filter.
                putawayLocsql += "  AND LOCATION.ZONE_ID IN (SELECT AREA_DETAIL.ZONE_ID FROM AREA_DETAIL AREA_DETAIL WHERE AREA_DETAIL.AREA_ID IN ('" + string.Join("','", EscapeSqlValue(ptruledetail.TO_AREA_ID).Split(',').ToList()) + "'))";
            }
            //定位层
            if (!string.IsNullOrEmpty(ptruledetail.LOC_FLOOR))
            {
                putawayLocsql += "  AND LOCATION.LOC_FLOOR = '" + EscapeSqlValue(ptruledetail.LOC_FLOOR) + "'";
            }
            //储位层级
            if (ptruledetail.LOC_LEVEL != null && ptruledetail.LOC_LEVEL != 0)
            {
                // Numeric fields are appended unquoted. A null or zero value means not set, so
                // LOC_LEVEL 0 adds no level filter.
                putawayLocsql += "  AND LOCATION.LOC_LEVEL = " + ptruledetail.LOC_LEVEL;
            }
            //sku种数
            if (ptruledetail.SKU_KINDS_QTY != null && ptruledetail.SKU_KINDS_QTY != 0)
            {
                putawayLocsql += "  AND LOCATION.MAX_SKU_KINDS_QTY = " + ptruledetail.SKU_KINDS_QTY;
            }
            //LOT种数
            if (ptruledetail.LOT_KINDS_QTY != null && ptruledetail.LOT_KINDS_QTY != 0)
            {
                putawayLocsql += "  AND LOCATION.MAX_LOT_KINDS_QTY = " + ptruledetail.LOT_KINDS_QTY;
            }
            // Clauses appear in the fixed order of the checks above, whatever order the rule
            // fields were filled in.
            return putawayLocsql;
        }

        /// <summary>
        /// 转义SQL字符串值
        /// </summary>
        private static string EscapeSqlValue(string value)
        {
            // Null and empty are returned as they are, so a null value stays null.
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            // Backslashes are doubled before quotes are doubled. The pair "\'" becomes "\\''".
            return value.Replace("\\", "\\\\").Replace("'", "''");
        }

        /// <summary>
        /// RuleT must expose properties named FILTER_VALUE, FILTER_FIELD, LOGIC, OPERATOR and
        /// GROUP. The method returns false only when a condition was built and no model satisfies
        /// it. No usable rules, or an empty filters list, give true.
        /// </summary>
        private Boolean CheckPutawayRuleConstraint<T, RuleT>(List<T> models, List<RuleT> filters) where RuleT : class
        {
            // Model properties are looked up by exact name against each rule's FILTER_FIELD.
            PropertyInfo[] properties = typeof(T).GetProperties();
            PropertyInfo[] propertieRules = typeof(RuleT).GetProperties();
            // expression holds the segments already closed and merged. exp holds the segment still
            // being built for the current group, or the running chain of ungrouped rules.
            var expression = (Expression<Func<T, bool>>)null;
            int i = 0;
            // logic is captured from the first rule of each new segment, that is, whenever exp is
            // null. It is used both to start that segment and to merge the segment into
            // expression.
            bool logic = true;//1、默认第一次逻辑为and 因为没得or就没意义
            Expression<Func<T, bool>> exp = null;//构建表达式
            List<string> grouplist = new List<string>();//分组list
            // hasusegroup is a comma-joined record of group names already opened, such as
            // "G1,G2,". It is tested with a substring check.
            string hasusegroup = "";//已经用过的分组
            foreach (var re in filters)
            {
                // A rule with an empty FILTER_VALUE is skipped. It still advances i but
                // contributes no condition.
                var FILTER_VALUE = propertieRules.FirstOrDefault(f => f.Name == "FILTER_VALUE").GetValue(re)?.ToString();
                if (!string.IsNullOrEmpty(FILTER_VALUE))
                {
                    var FILTER_FIELD = propertieRules.FirstOrDefault(f => f.Name == "FILTER_FIELD").GetValue(re)?.ToString();
                    var propertie = properties.FirstOrDefault(f => f.Name == FILTER_FIELD);
                    // A rule whose FILTER_FIELD matches no property of T is also skipped, though
                    // i still advances.
                    if (propertie != null)
                    {
                        var LOGIC = propertieRules.FirstOrDefault(f => f.Name == "LOGIC").GetValue(re)?.ToString().ToUpper();
                        var OPERATOR = propertieRules.FirstOrDefault(f => f.Name == "OPERATOR").GetValue(re)?.ToString();
                        bool _logic;
                        // LOGIC was already upper-cased, so "and" and "AND" both give true. Any
                        // other value, including a missing one, is treated as OR.
                        if (LOGIC != null && LOGIC.ToUpper().Equals("AND"))//字符串忽略大小写比较
                        {
                            _logic = true;
                        }
                        else
                        {
                            _logic = false;
                        }
                        //2、按顺序读取规则，将相邻两个并且逻辑值为and的规则组成一个新的分组规则（新的逻辑表达式），这个新的分组规则本身的逻辑值为相连的规则集中的逻辑值；例如”逻辑1 and 逻辑2 or 逻辑3”，逻辑1和逻辑2为and，组成一个新的分组规则，分组规则本身的逻辑值为or。
                        //将分好组的条件从models过滤出来，如果从一个分组后的集合中过滤出数据，那么这个分组可以认为是满足了规则里的逻辑，因为每个里面都有数据，是符合“逻辑1 and 逻辑2 or 逻辑3”，数据返回后筛选数据的时候，就可以忽略其他的，其他的分组都为or ，一旦查到，其他or 忽略不会调用。
                        //新增一个分组的list和已用的分组字符串，便于判断
                        string groupstr = propertieRules.FirstOrDefault(f => f.Name == "GROUP").GetValue(re)?.ToString();
                        // A null exp marks the start of a segment, so this rule's own logic
                        // becomes the segment logic.
                        if (exp == null)
                        {
                            logic = _logic;
                        }
                        if (groupstr != null)
                        {
                            // GROUP may name several groups separated by commas. When GROUP is
                            // null, grouplist keeps whatever list the previous rule set.
                            grouplist = groupstr.ToString().Split(new Char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                            //判断是否为有效的分组
                            if (grouplist.Count <= 0)
                            {
                                logic = _logic;
                            }
                            else
                            {
                                foreach (var item in grouplist)
                                {
                                    // The first rule that names a group discards any open exp, so
                                    // that group starts a fresh segment.
                                    if (!hasusegroup.Contains(item))
                                    {
                                        exp = null;
                                        hasusegroup += item + ",";
                                    }
                                }
                            }
                        }
                        //如果为string 等值转换枚举等 未支持 支持match ==  >=  <=     !=  必须要传入List<object[] {fieldid,value}>  
                        if (propertie.PropertyType == typeof(decimal) || propertie.PropertyType == typeof(Decimal?))
                        {
                            // FILTER_VALUE is parsed to the property's type. Text that cannot be
                            // parsed makes decimal.Parse, Int32.Parse or DateTime.Parse throw, and
                            // the whole check throws too.
                            exp = CommonMethod.ScreenListWhere<T>(exp, new List<object[]>() { new object[] { FILTER_FIELD, decimal.Parse(FILTER_VALUE) } }, OPERATOR, exp != null ? _logic : logic);
                        }
                        else if (propertie.PropertyType == typeof(Int32) || propertie.PropertyType == typeof(Int32?))
                        {
                            exp = CommonMethod.ScreenListWhere<T>(exp, new List<object[]>() { new object[] { FILTER_FIELD, Int32.Parse(FILTER_VALUE) } }, OPERATOR, exp != null ? _logic : logic);
                        }
                        else if (propertie.PropertyType == typeof(DateTime) || propertie.PropertyType == typeof(DateTime?))
                        {
                            exp = CommonMethod.ScreenListWhere<T>(exp, new List<object[]>() { new object[] { FILTER_FIELD, DateTime.Parse(FILTER_VALUE) } }, OPERATOR, exp != null ? _logic : logic);
                        }
                        else
                        {
                            // For any other property type, two "<>" comparisons against null and
                            // string.Empty are chained in with AND. They come before the rule's
                            // own comparison, which then uses the segment or rule logic.
                            exp = CommonMethod.ScreenListWhere<T>(exp, new List<object[]>() { new object[] { FILTER_FIELD, null }, new object[] { FILTER_FIELD, string.Empty } }, "<>", true);
                            exp = CommonMethod.ScreenListWhere<T>(exp, new List<object[]>() { new object[] { FILTER_FIELD, FILTER_VALUE } }, OPERATOR, exp != null ? _logic : logic);
                        }
                        //3、最后，分组规则之间的逻辑的逻辑处理和未分组规则的逻辑处理一致，即相邻的两个规则(或规则分组)的逻辑值如果为and，则组成一个逻辑表达式，逻辑表“与前一个规则无关，与之前得到的结果做表达式运算，也就是为什么排在前面的引擎模式不允许为OR（第一个结果值），不然等于是每次与上一个条件or ，达不到分组的作用，典型的如“逻辑1 or 逻辑2 and 逻辑3 or 逻辑4 and 逻辑5 and 逻辑6 or 逻辑7 or 逻辑 8” 
                        if (grouplist.Count > 0)
                        {
                            foreach (var item in grouplist)
                            {
                                if (hasusegroup.Contains(item))
                                {
                                    RuleT nextrue = null;
                                    // The next rule is read by position in the full list, so a
                                    // skipped rule in between still counts as the neighbour.
                                    if (i < filters.Count - 1)
                                    {
                                        nextrue = filters[i + 1];
                                    }
                                    // filters[i + 1] indexes the full list, and i follows the
                                    // position in that list.
                                    if (i != filters.Count - 1 && nextrue != null && propertieRules.FirstOrDefault(f => f.Name == "GROUP").GetValue(nextrue)?.ToString().Contains(item) == true)
                                    {

                                    }
                                    else
                                    {
                                        // The group is closed when this is the last rule, or when
                                        // the next rule's GROUP does not contain this group's
                                        // name. For rules r1 and r2 in G1 and r3 in G2, r2 closes
                                        // G1 into expression and r3 closes G2 into it with r3's
                                        // logic.
                                        expression = CommonMethod.ExpreLogic<T>(expression, exp, logic);
                                        exp = null;
                                    }
                                }
                            }
                        }
                        else if (expression != null && exp != null)//或规则方式，调用表达式并赋值
                        {
                            // An ungrouped rule merges into expression only after some group has
                            // already produced one. exp is not cleared here, so it keeps growing.
                            expression = CommonMethod.ExpreLogic<T>(expression, exp, _logic);
                        }
                    }
                }
                i++;
            }
            //4、多个逻辑表达式如果存在逻辑或则使用逻辑或取“或”之间的逻辑表达式中间部分（暂且不包含两个“或”之间的部分），例如上述逻辑最后得到逻辑1下面的逻辑：分组1 and 规则3 和逻辑7 、逻辑8，因为分组1 and 规则3 为前提，所以得到（分组1 and 规则3）or 逻辑7 or 逻辑8
            //最后过滤，2种方式，Expression的OR 方式和 linq where  && 方式
            if (expression != null)
            {
                // When any group was closed, only expression is tested. A trailing exp that was
                // never merged into it is ignored.
                if (!models.Where(expression.Compile()).Any())
                {
                    return false;
                }
            }
            else if (exp != null)
            {
                if (!models.Where(exp.Compile()).Any())
                {
                    return false;
                }
            }
            // Reached when a non-empty match was found or when no condition was ever built.
            return true;
        }
    }
}
