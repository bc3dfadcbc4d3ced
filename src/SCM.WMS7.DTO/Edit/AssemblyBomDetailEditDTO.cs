/*
 * Holds one bill-of-materials line of an assembly, and ToModel copies it onto an
 * assembly_bom_detail entity by reflection, matching properties by name and converting types where
 * it can.
 */
using SCM.WMS7.Model.Models;
using System;
namespace SCM.WMS7.DTO.Edit
{
    public class AssemblyBomDetailEditDTO
    {
        public decimal? ASSEMBLY_BOM_QTY { get; set; }
        public string ASSEMBLY_ID { get; set; }
        public decimal? BOM_QTY { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string IS_INHERIT_LOT { get; set; }
        public string IS_MAIN_CONPONENT { get; set; }
        public string OWNER_ID { get; set; }
        public decimal? PICKED_QTY { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public decimal? LINE_ID { get; set; }
            /// <summary>
        /// Copies this BOM line's values onto <paramref name="model"/>: each property of the entity
        /// with a same-named property here takes its value when the types fit (nullable to
        /// non-nullable only when a value is set).
        /// </summary>
        public void ToModel(assembly_bom_detail model)
        {
            // Rejects a null entity before any property is touched.
            if (model == null) throw new global::System.ArgumentNullException(nameof(model));
            // Walks the entity's properties, not this DTO's, so entity properties with no
            // same-named DTO property keep their values.
            foreach (var target in typeof(assembly_bom_detail).GetProperties())
            {
                if (!target.CanWrite) continue;
                var source = GetType().GetProperty(target.Name);
                // Indexers are skipped because GetValue with no index arguments cannot read them.
                if (source == null || !source.CanRead || source.GetIndexParameters().Length > 0) continue;
                var value = source.GetValue(this);
                // For a Nullable target such as decimal?, conversion aims at the underlying
                // decimal, because Convert.ChangeType cannot produce a Nullable.
                var targetType = global::System.Nullable.GetUnderlyingType(target.PropertyType) ?? target.PropertyType;
                if (value == null)
                {
                    // Null also clears reference and Nullable targets, so a DTO field left null
                    // overwrites a value the entity already had.
                    if (!target.PropertyType.IsValueType || global::System.Nullable.GetUnderlyingType(target.PropertyType) != null) target.SetValue(model, null);
                    continue;
                }
                // Values already of the target type are set directly; a decimal? holding 2 is
                // boxed as decimal and so goes straight into a decimal or decimal? property.
                if (targetType.IsInstanceOfType(value)) target.SetValue(model, value);
                else if (value is global::System.IConvertible && typeof(global::System.IConvertible).IsAssignableFrom(targetType))
                {
                    // Both sides must be IConvertible; with the invariant culture, decimal 3.5
                    // becomes the string "3.5" in any locale. A failed parse or cast leaves the
                    // property unchanged, while an out-of-range value, such as 1e12 into an int,
                    // throws OverflowException out of ToModel.
                    try { target.SetValue(model, global::System.Convert.ChangeType(value, targetType, global::System.Globalization.CultureInfo.InvariantCulture)); }
                    catch (global::System.FormatException) { }
                    catch (global::System.InvalidCastException) { }
                }
            }
        }
    }
}
