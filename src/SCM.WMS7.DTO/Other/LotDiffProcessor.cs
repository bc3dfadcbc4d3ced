using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.DTO.Other
{
    /// <summary>
    /// Describes what a transfer line changes: for each active lot attribute of the lot template
    /// (and each extra field given to SetPrefix) it compares the line's from- and to-values
    /// (FROM_X / TO_X) and lists the ones that differ, "X: from -> to" separated by ";". An
    /// empty text means the line changes nothing.
    /// </summary>
    public class LotDiffProcessor
    {
        private string fromPrefix = "FROM_";
        private string toPrefix = "TO_";
        private List<string> fields = new List<string>();
        private List<lot_template_detail> lotTemplate = new List<lot_template_detail>();

        public LotDiffProcessor SetPrefix(string fromPrefix, string toPrefix, params string[] otherFields)
        {
            this.fromPrefix = fromPrefix ?? string.Empty;
            this.toPrefix = toPrefix ?? string.Empty;
            fields = (otherFields ?? new string[0]).ToList();
            return this;
        }

        public LotDiffProcessor SetLotTemplate(List<lot_template_detail> lotTemplateDetails)
        {
            lotTemplate = lotTemplateDetails ?? new List<lot_template_detail>();
            return this;
        }

        public string Format(object line)
        {
            if (line == null) return string.Empty;
            var type = line.GetType();
            var names = lotTemplate.Where(t => t.IS_ACTIVE != "N" && !string.IsNullOrEmpty(t.LOT_ATTR_FIELD))
                .Select(t => t.LOT_ATTR_FIELD).Concat(fields).Distinct();
            var diffs = new List<string>();
            foreach (var name in names)
            {
                var from = type.GetProperty(fromPrefix + name)?.GetValue(line);
                var to = type.GetProperty(toPrefix + name)?.GetValue(line);
                var fromText = from == null ? string.Empty : from.ToString();
                var toText = to == null ? string.Empty : to.ToString();
                if (fromText != toText)
                    diffs.Add($"{name}: {fromText} -> {toText}");
            }
            return string.Join(";", diffs);
        }
    }
}
