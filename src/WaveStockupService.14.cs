/*
 * Picks pick locations for a set of shipping details by testing restriction rules against the
 * details' lot attributes, vendor and external lot. FilterPicLocation goes through each rule
 * referenced by the SKU replenishment entries and evaluates that rule's conditions in order
 * through Checkvalue. For each rule that holds, it collects the locations of that rule's
 * replenishment entries whose SKU appears in the details. Checkvalue first normalises both sides
 * through GetValue according to their runtime type, then applies one of four operators: equal, not
 * equal, contains or does not contain. No state is kept between calls, so the result depends only
 * on the three lists passed in.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Quantum.FrameWorkCore.Exceptions;
using Quantum.FrameWorkCore.BaseClass.Repository;
using SCM.Contract.WMS7.IService;

namespace SCM.WMS7.Service
{
    public partial class WaveStockupService : BaseService , IWaveStockupService
    {
        /// <summary>
        /// Returns the locations gathered from every rule that evaluates to true; an empty
        /// skurepList, or no rule holding, gives an empty list. The shipping details are judged as
        /// one group: each field's values across all details are combined before testing, so a rule
        /// passes or fails for the whole set, not per detail line.
        /// </summary>
        public List<string> FilterPicLocation(List<v_shipping_detail_list> shipping_detail_list, List<constraints_detail> condetailList, List<sku_replenishment> skurepList)
        {
            // Filled across all rules with no de-duplication between them, so a location listed
            // under two matching rules appears twice.
            List<string> loclist = new List<string>();
            //受限条件id分组
            foreach (string ctid in skurepList.Select(s => s.CONSTRAINT_ID).Distinct().ToList())
            {
                // This filter gives the conditions belonging to the current rule, in the order of
                // condetailList, which is the order they are joined in.
                List<constraints_detail> lists = condetailList.Where(s => s.CONSTRAINT_ID == ctid).ToList();
                // Each condition that has a value on both sides is joined to the result so far by
                // its CONDITIONS (OR, else AND), left to right, and the loop ends once the next
                // condition cannot change the result. A rule with no conditions, or with only blank
                // values, stays unset and contributes no locations.
                bool? ischeck = null;
                foreach (constraints_detail con in lists)
                {
                    // The first condition's CONDITIONS is never read, because ischeck is still
                    // null at that point. With ischeck true and the next condition marked OR, the
                    // result can only stay true, so the loop stops. With ischeck false and the
                    // next one not OR (taken as AND), it can only stay false, so it also stops. In
                    // the other two cases the next result simply replaces ischeck, which equals
                    // true AND x or false OR x.
                    if (ischeck != null && ischeck == "OR".Equals(con.CONDITIONS, StringComparison.OrdinalIgnoreCase))
                        break;
                    //LOT_ATTR01
                    if (con.TABLE_FIELD == "LOT_ATTR01")
                    {
                        // Distinct values of this field over all details; for example, A, B, A
                        // gives A and B.
                        var sdpic = shipping_detail_list.Select(s => s.LOT_ATTR01).Distinct().ToList();
                        // Joins the values into one comma-separated string, so the example above
                        // gives "A,B". With the equal operator this matches only when every detail
                        // carries the same single value. A null entry joins as an empty piece.
                        var val1 = string.Join(",", sdpic);
                        var val2 = con.VALUE;
                        // A blank value on either side leaves ischeck as it was, so this condition
                        // is skipped rather than counted as false.
                        if (!string.IsNullOrWhiteSpace(val1) && !string.IsNullOrWhiteSpace(val2))
                        {
                            // Both arguments are strings here, so Checkvalue compares trimmed
                            // text; any operator other than the four it handles yields false.
                            ischeck = Checkvalue(val1, val2, con.OPERATOR);
                        }
                    }
                    //LOT_ATTR02
                    else if (con.TABLE_FIELD == "LOT_ATTR02")
                    {
                        // Same steps as the LOT_ATTR01 branch, applied to LOT_ATTR02; each later
                        // branch differs only in the field it reads.
                        var sdpic = shipping_detail_list.Select(s => s.LOT_ATTR02).Distinct().ToList();
                        var val1 = string.Join(",", sdpic);
                        var val2 = con.VALUE;
                        if (!string.IsNullOrWhiteSpace(val1) && !string.IsNullOrWhiteSpace(val2))
                        {
                            ischeck = Checkvalue(val1, val2, con.OPERATOR);
                        }
                    }
                    //LOT_ATTR03
                    else if (con.TABLE_FIELD == "LOT_ATTR03")
                    {
                        var sdpic = shipping_detail_list.Select(s => s.LOT_ATTR03).Distinct().ToList();
                        var val1 = string.Join(",", sdpic);
                        var val2 = con.VALUE;
                        if (!string.IsNullOrWhiteSpace(val1) && !string.IsNullOrWhiteSpace(val2))
                        {
                            ischeck = Checkvalue(val1, val2, con.OPERATOR);
                        }
                    }
                    //LOT_ATTR04
                    else if (con.TABLE_FIELD == "LOT_ATTR04")
                    {
                        var sdpic = shipping_detail_list.Select(s => s.LOT_ATTR04).Distinct().ToList();
                        var val1 = string.Join(",", sdpic);
                        var val2 = con.VALUE;
                        if (!string.IsNullOrWhiteSpace(val1) && !string.IsNullOrWhiteSpace(val2))
                        {
                            ischeck = Checkvalue(val1, val2, con.OPERATOR);
                        }
                    }
                    //LOT_ATTR05
                    else if (con.TABLE_FIELD == "LOT_ATTR05")
                    {
                        var sdpic = shipping_detail_list.Select(s => s.LOT_ATTR05).Distinct().ToList();
                        var val1 = string.Join(",", sdpic);
                        var val2 = con.VALUE;
                        if (!string.IsNullOrWhiteSpace(val1) && !string.IsNullOrWhiteSpace(val2))
                        {
                            ischeck = Checkvalue(val1, val2, con.OPERATOR);
                        }
                    }
                    //LOT_ATTR06
                    else if (con.TABLE_FIELD == "LOT_ATTR06")
                    {
                        var sdpic = shipping_detail_list.Select(s => s.LOT_ATTR06).Distinct().ToList();
                        var val1 = string.Join(",", sdpic);
                        var val2 = con.VALUE;
                        if (!string.IsNullOrWhiteSpace(val1) && !string.IsNullOrWhiteSpace(val2))
                        {
                            ischeck = Checkvalue(val1, val2, con.OPERATOR);
                        }
                    }
                    //LOT_ATTR07
                    else if (con.TABLE_FIELD == "LOT_ATTR07")
                    {
                        var sdpic = shipping_detail_list.Select(s => s.LOT_ATTR07).Distinct().ToList();
                        var val1 = string.Join(",", sdpic);
                        var val2 = con.VALUE;
                        if (!string.IsNullOrWhiteSpace(val1) && !string.IsNullOrWhiteSpace(val2))
                        {
                            ischeck = Checkvalue(val1, val2, con.OPERATOR);
                        }
                    }
                    //LOT_ATTR08
                    else if (con.TABLE_FIELD == "LOT_ATTR08")
                    {
                        var sdpic = shipping_detail_list.Select(s => s.LOT_ATTR08).Distinct().ToList();
                        var val1 = string.Join(",", sdpic);
                        var val2 = con.VALUE;
                        if (!string.IsNullOrWhiteSpace(val1) && !string.IsNullOrWhiteSpace(val2))
                        {
                            ischeck = Checkvalue(val1, val2, con.OPERATOR);
                        }
                    }
                    //LOT_ATTR09
                    else if (con.TABLE_FIELD == "LOT_ATTR09")
                    {
                        var sdpic = shipping_detail_list.Select(s => s.LOT_ATTR09).Distinct().ToList();
                        var val1 = string.Join(",", sdpic);
                        var val2 = con.VALUE;
                        if (!string.IsNullOrWhiteSpace(val1) && !string.IsNullOrWhiteSpace(val2))
                        {
                            ischeck = Checkvalue(val1, val2, con.OPERATOR);
                        }
                    }
                    //LOT_ATTR10
                    else if (con.TABLE_FIELD == "LOT_ATTR10")
                    {
                        var sdpic = shipping_detail_list.Select(s => s.LOT_ATTR10).Distinct().ToList();
                        var val1 = string.Join(",", sdpic);
                        var val2 = con.VALUE;
                        if (!string.IsNullOrWhiteSpace(val1) && !string.IsNullOrWhiteSpace(val2))
                        {
                            ischeck = Checkvalue(val1, val2, con.OPERATOR);
                        }
                    }
                    //LOT_ATTR11
                    else if (con.TABLE_FIELD == "LOT_ATTR11")
                    {
                        var sdpic = shipping_detail_list.Select(s => s.LOT_ATTR11).Distinct().ToList();
                        var val1 = string.Join(",", sdpic);
                        var val2 = con.VALUE;
                        if (!string.IsNullOrWhiteSpace(val1) && !string.IsNullOrWhiteSpace(val2))
                        {
                            ischeck = Checkvalue(val1, val2, con.OPERATOR);
                        }
                    }
                    //LOT_ATTR12
                    else if (con.TABLE_FIELD == "LOT_ATTR12")
                    {
                        var sdpic = shipping_detail_list.Select(s => s.LOT_ATTR12).Distinct().ToList();
                        var val1 = string.Join(",", sdpic);
                        var val2 = con.VALUE;
                        if (!string.IsNullOrWhiteSpace(val1) && !string.IsNullOrWhiteSpace(val2))
                        {
                            ischeck = Checkvalue(val1, val2, con.OPERATOR);
                        }
                    }
                    //LOT_ATTR13
                    else if (con.TABLE_FIELD == "LOT_ATTR13")
                    {
                        var sdpic = shipping_detail_list.Select(s => s.LOT_ATTR13).Distinct().ToList();
                        var val1 = string.Join(",", sdpic);
                        var val2 = con.VALUE;
                        if (!string.IsNullOrWhiteSpace(val1) && !string.IsNullOrWhiteSpace(val2))
                        {
                            ischeck = Checkvalue(val1, val2, con.OPERATOR);
                        }
                    }
                    //LOT_ATTR14
                    else if (con.TABLE_FIELD == "LOT_ATTR14")
                    {
                        var sdpic = shipping_detail_list.Select(s => s.LOT_ATTR14).Distinct().ToList();
                        var val1 = string.Join(",", sdpic);
                        var val2 = con.VALUE;
                        if (!string.IsNullOrWhiteSpace(val1) && !string.IsNullOrWhiteSpace(val2))
                        {
                            ischeck = Checkvalue(val1, val2, con.OPERATOR);
                        }
                    }
                    //LOT_ATTR15
                    else if (con.TABLE_FIELD == "LOT_ATTR15")
                    {
                        var sdpic = shipping_detail_list.Select(s => s.LOT_ATTR15).Distinct().ToList();
                        var val1 = string.Join(",", sdpic);
                        var val2 = con.VALUE;
                        if (!string.IsNullOrWhiteSpace(val1) && !string.IsNullOrWhiteSpace(val2))
                        {
                            ischeck = Checkvalue(val1, val2, con.OPERATOR);
                        }
                    }
                    //VENDOR_ID
                    else if (con.TABLE_FIELD == "VENDOR_ID")
                    {
                        // Same steps, applied to the vendor id of each detail.
                        var sdpic = shipping_detail_list.Select(s => s.VENDOR_ID).Distinct().ToList();
                        var val1 = string.Join(",", sdpic);
                        var val2 = con.VALUE;
                        if (!string.IsNullOrWhiteSpace(val1) && !string.IsNullOrWhiteSpace(val2))
                        {
                            ischeck = Checkvalue(val1, val2, con.OPERATOR);
                        }
                    }
                    //EXTERNAL_LOT
                    else if (con.TABLE_FIELD == "EXTERNAL_LOT")
                    {
                        // Same steps for the external lot. A TABLE_FIELD that matches none of
                        // these branches leaves ischeck unchanged, just like a blank value does.
                        var sdpic = shipping_detail_list.Select(s => s.EXTERNAL_LOT).Distinct().ToList();
                        var val1 = string.Join(",", sdpic);
                        var val2 = con.VALUE;
                        if (!string.IsNullOrWhiteSpace(val1) && !string.IsNullOrWhiteSpace(val2))
                        {
                            ischeck = Checkvalue(val1, val2, con.OPERATOR);
                        }
                    }
                }
                // Only an explicit true selects locations; null (no usable condition) and false
                // both add nothing for this rule.
                if (ischeck == true)
                {
                    // The SKUs of all details. A replenishment entry counts only if its SKU is
                    // among them and it belongs to the current rule.
                    var skuids = shipping_detail_list.Select(s => s.SKU_ID).Distinct().ToList();
                    //满足条件的sku货位替补策略
                    List<sku_replenishment> srlist = skurepList.Where(s => skuids.Contains(s.SKU_ID) && s.CONSTRAINT_ID == ctid).ToList();
                    if (srlist!=null&&srlist.Count>0)
                    {
                        // De-duplicated within this rule only; the same location can still come
                        // back from another rule.
                        var loclis= srlist.Select(s => s.LOC).Distinct().ToList();
                        loclist.AddRange(loclis);
                    }
                }
            }
            return loclist;
        }
        /// <summary>
        /// Compares val1 with val2 according to opera. Both values are turned into text and rebuilt
        /// by GetValue from their own runtime types, so strings are trimmed and numbers re-parsed.
        /// A null argument would fail at GetType, which the blank checks in FilterPicLocation
        /// prevent.
        /// </summary>
        private bool Checkvalue<T1,T2>(T1 val1,T2 val2,string opera)
        {
            bool ischeck = false;
            // If the runtime type is not one GetValue handles, it returns null, and the Equals or
            // ToString call below then throws NullReferenceException.
            object val11 = GetValue(val1.GetType(), val1.ToString());
            object val22 = GetValue(val2.GetType(), val2.ToString());
            switch (opera)
            {
                // Uses Object.Equals on boxed values, so values of different types never match;
                // for example, Int32 5 against the string "5" gives false.
                case "==":
                    {
                        if (val11.Equals(val22))
                        {
                            ischeck = true;
                        }
                        break;
                    }
                // The exact opposite of the equality case, so mismatched types count as not equal
                // here.
                case "<>":
                    {
                        if (!val11.Equals(val22))
                        {
                            ischeck = true;
                        }
                        break;
                    }
                // A text containment test, ordinal and case-sensitive. The joined "A,B" against
                // "B" gives true, but against "b" gives false.
                case "⊂":
                    {
                        if (val11.ToString().Contains(val22.ToString()))
                        {
                            ischeck = true;
                        }
                        break;
                    }
                // The negation of the containment test above; "A,B" against "C" gives true.
                case "⊄":
                    {
                        if (!val11.ToString().Contains(val22.ToString()))
                        {
                            ischeck = true;
                        }
                        break;
                    }
            }
            // Stays false for any operator not listed, including null or an empty string.
            return ischeck;

        }
        /// <summary>
        /// Rebuilds a typed value from text, giving a default when the text is null or empty; any
        /// type not listed falls through and gives null. The numeric cases use Convert, so text
        /// that is not a valid number throws FormatException, and a value out of range throws
        /// OverflowException.
        /// </summary>
        private static object GetValue(Type type, string value)
        {
            object valuetype = null;
            // Matches on the full type name, such as "System.Int32".
            switch (type.ToString())
            {
                case "System.Int32":
                    {
                        if (string.IsNullOrEmpty(value))
                        {
                            valuetype = 0;
                        }
                        else
                        {
                            valuetype = Convert.ToInt32(value);
                        }
                        break;
                    }
                case "System.Int64":
                    {
                        if (string.IsNullOrEmpty(value))
                        {
                            valuetype = 0;
                        }
                        else
                        {
                            valuetype = Convert.ToInt64(value);
                        }
                        break;
                    }
                // The only case reached from FilterPicLocation, since both sides there are
                // strings; trimming makes " A " equal to "A".
                case "System.String":
                    {
                        if (string.IsNullOrEmpty(value))
                        {
                            valuetype = "";
                        }
                        else
                        {
                            valuetype = value.Trim();
                        }
                        break;
                    }
                case "System.Decimal":
                    {
                        if (string.IsNullOrEmpty(value))
                        {
                            valuetype = 0M;
                        }
                        else
                        {
                            valuetype = Convert.ToDecimal(value);
                        }
                        break;
                    }
                case "System.Double":
                    {
                        if (string.IsNullOrEmpty(value))
                        {
                            valuetype = 0.00D;
                        }
                        else
                        {
                            valuetype = Convert.ToDouble(value);
                        }
                        break;
                    }
                case "System.Single":
                    {
                        if (string.IsNullOrEmpty(value))
                        {
                            valuetype = 0.00F;
                        }
                        else
                        {
                            valuetype = Convert.ToSingle(value);
                        }
                        break;
                    }
                // Any non-empty text gives true, including the text "false"; only null or empty
                // text gives false.
                case "System.Boolean":
                    {
                        if (string.IsNullOrEmpty(value))
                        {
                            valuetype = false;
                        }
                        else
                        {
                            valuetype = true;
                        }
                        break;
                    }
                // Ignores value entirely and always yields DBNull.Value.
                case "System.DBNull":
                    {
                        valuetype = DBNull.Value;
                        break;
                    }
                // Empty text gives DBNull.Value rather than a DateTime.
                case "System.DateTime":
                    {
                        if (string.IsNullOrEmpty(value))
                        {
                            valuetype = DBNull.Value;
                        }
                        else
                        {
                            string vdate = "";
                            // Text that contains a hyphen is passed straight to Convert.ToDateTime
                            // below, which throws FormatException if it cannot parse it.
                            if (value.Contains("-"))
                            {
                                vdate = value;
                            }
                            else
                            {
                                DateTime dtm = new DateTime();
                                // Other text is first parsed with the current culture, then
                                // rewritten in the "yyyy-MM-dd HH:mm:ss" form.
                                if (DateTime.TryParse(value, out dtm))
                                {
                                    vdate = dtm.ToString("yyyy-MM-dd HH:mm:ss");
                                }
                                else
                                {
                                    try
                                    {
                                        // Fallback for compact eight-digit year-month-day text;
                                        // the time of day becomes midnight.
                                        vdate = DateTime.ParseExact(value, @"yyyyMMdd", null).ToString("yyyy-MM-dd HH:mm:ss");
                                    }
                                    catch (Exception)
                                    {
                                        // Text that no parser accepts becomes DateTime.MinValue
                                        // instead of raising an error.
                                        vdate = DateTime.MinValue.ToString("yyyy-MM-dd HH:mm:ss");
                                    }
                                }
                            }
                            // Converts the formatted text back to a DateTime. Because the format
                            // has no fraction of a second, any fraction parsed by TryParse is
                            // dropped.
                            valuetype = Convert.ToDateTime(vdate);
                        }
                        break;
                    }
            }

            // Null when no case matched the type name.
            return valuetype;
        }



    }
}
