/*
 * Holds an assembly order header as edited, with its BOM lines, and copies it onto an
 * assembly_order entity in ToModel. The copy pairs properties by name through reflection, so
 * renaming a property on either side silently drops it from the copy. Conversions use the
 * invariant culture, so "1.5" parses the same way under any UI culture.
 */
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class AssemblyOrderEditDTO
    {
        public DateTime? ACTUAL_PRODUCT_DATE { get; set; }
        public string ALLOCATE_RULE_ID { get; set; }
        public DateTime? ASSEMBLY_DATE { get; set; }
        public string ASSEMBLY_ID { get; set; }
        public string ASSEMBLY_LOC { get; set; }
        public string ASSEMBLY_MODE { get; set; }
        /// <summary>
        /// ASSEMBLY_ORDER_BOM_DETAILS and DETAILS are lists of the same line type. A List is not
        /// IConvertible, so either list reaches the entity only if assembly_order has a same-named
        /// property that can hold the List instance itself.
        /// </summary>
        public List<AssemblyBomDetailEditDTO> ASSEMBLY_ORDER_BOM_DETAILS { get; set; }
        public string ASSEMBLY_PUTAWAY_LOC { get; set; }
        public decimal? ASSEMBLY_QTY { get; set; }
        public string ASSEMBLY_REMARK { get; set; }
        public string ASSEMBLY_STATUS { get; set; }
        public string ASSEMBLY_UDF1 { get; set; }
        public string ASSEMBLY_UDF2 { get; set; }
        public string ASSEMBLY_UDF3 { get; set; }
        public string ASSEMBLY_UDF7 { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public List<AssemblyBomDetailEditDTO> DETAILS { get; set; }
        public string EXTERNAL_ASSEMBLY_ID { get; set; }
        public string IS_BILLING { get; set; }
        public string IS_CONSUMABLES_OVER_ALLOCATE { get; set; }
        public string IS_EDI_SYNC { get; set; }
        public string MANUFACTURE_PLAN_ID { get; set; }
        public string OMS_LINE_ID { get; set; }
        public string OMS_ORDER_ID { get; set; }
        public string ORDER_FROM_SC { get; set; }
        public string OWNER_ID { get; set; }
        public string PRODUCTION_LINE { get; set; }
        public DateTime? REQUIRE_ASSEMBLY_DATE { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public int? STOCKUP_STATUS_SC { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string WH_ID { get; set; }
            /// <summary>
        /// Copies this order's values onto <paramref name="model"/>: each property of the entity
        /// with a same-named property here takes its value when the types fit (nullable to
        /// non-nullable only when a value is set).
        /// </summary>
        public void ToModel(assembly_order model)
        {
            // Thrown before the loop starts, so a null entity never leaves a partial copy.
            if (model == null) throw new global::System.ArgumentNullException(nameof(model));
            foreach (var target in typeof(assembly_order).GetProperties())
            {
                if (!target.CanWrite) continue;
                // Looked up on the runtime type, so properties a subclass adds also take part. A
                // missing or write-only source, or an indexer, is skipped, and the entity keeps
                // its value.
                var source = GetType().GetProperty(target.Name);
                if (source == null || !source.CanRead || source.GetIndexParameters().Length > 0) continue;
                var value = source.GetValue(this);
                var targetType = global::System.Nullable.GetUnderlyingType(target.PropertyType) ?? target.PropertyType;
                if (value == null)
                {
                    // Null clears only reference and Nullable targets; a non-nullable value-type
                    // target keeps its current value.
                    if (!target.PropertyType.IsValueType || global::System.Nullable.GetUnderlyingType(target.PropertyType) != null) target.SetValue(model, null);
                    continue;
                }
                // Example: if the entity's STOCKUP_STATUS_SC were decimal?, a value of 3 arrives
                // as a boxed int that is not a decimal, so it is converted to 3m. A string "abc"
                // bound for a decimal target raises FormatException, which is caught, so that
                // property stays unchanged. An OverflowException is not caught and stops the copy
                // with earlier properties already written.
                if (targetType.IsInstanceOfType(value)) target.SetValue(model, value);
                else if (value is global::System.IConvertible && typeof(global::System.IConvertible).IsAssignableFrom(targetType))
                {
                    try { target.SetValue(model, global::System.Convert.ChangeType(value, targetType, global::System.Globalization.CultureInfo.InvariantCulture)); }
                    catch (global::System.FormatException) { }
                    catch (global::System.InvalidCastException) { }
                }
            }
        }
    }
}
