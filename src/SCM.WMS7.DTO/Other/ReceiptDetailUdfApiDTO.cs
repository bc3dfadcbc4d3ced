using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class ReceiptDetailUdfApiDTO
    {
        public decimal? LINE_ID { get; set; }
        public string RECEIPT_ID { get; set; }

        /// <summary>
        /// Copies this line's UDF values to <paramref name="target"/>, leaving the target's receipt
        /// and line (RECEIPT_ID, LINE_ID) as they are.
        /// </summary>
        public void RDEF_LINE_NO_COPY(ReceiptDetailUdfApiDTO target)
        {
            if (target == null) return;
            foreach (var prop in GetType().GetProperties())
            {
                if (prop.Name == nameof(LINE_ID) || prop.Name == nameof(RECEIPT_ID) || !prop.CanWrite || prop.GetIndexParameters().Length > 0)
                    continue;
                prop.SetValue(target, prop.GetValue(this));
            }
        }
    }
}
