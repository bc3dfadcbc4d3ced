/// <summary>
/// 指定货主货品+【外部批号】批次属性01 分组
/// </summary>
using System;
using System.Text;
using Quantum.Framework.Core;
using System.Dynamic;
using System.Collections.Generic;

namespace SCM.WMS7.Service.CustomsDeclaration.BRINEZO.SpecificShippingOrderToShippingServiceComponent
{
    /// <summary>
    /// 实现各种类型的比较
    /// </summary>
    internal class ShippingDetailGroupKey : IEquatable<ShippingDetailGroupKey>
    {
        public string OWNER_ID { get; private set; }
        public string SKU_ID { get; private set; }
        public string EXTERNAL_LOT { get; set; }
        public string LOT_ATTR01 { get; set; }

        /// <summary>
        /// 创建分组后的key
        /// </summary>
        public ShippingDetailGroupKey(dynamic groupKey)
        {
            OWNER_ID = groupKey.OWNER_ID;
            SKU_ID = groupKey.SKU_ID;

            // The source is usually a grouping key that may lack this member; checking first
            // avoids the runtime binder error a missing dynamic member raises, and a blank value
            // leaves the field null so it drops out of the key text.
            if (IsPropertyExist(groupKey, "EXTERNAL_LOT"))
            {
                var EXTERNAL_LOT = groupKey.EXTERNAL_LOT;
                if (!string.IsNullOrWhiteSpace(EXTERNAL_LOT))
                {
                    this.EXTERNAL_LOT = groupKey.EXTERNAL_LOT;
                }
            }

            if (IsPropertyExist(groupKey, "LOT_ATTR01"))
            {
                var LOT_ATTR01 = groupKey.LOT_ATTR01;
                if (!string.IsNullOrWhiteSpace(LOT_ATTR01))
                {
                    this.LOT_ATTR01 = groupKey.LOT_ATTR01;
                }
            }
        }

        /// <summary>
        /// ExpandoObject members live in its dictionary, not as CLR properties, so reflection alone
        /// would miss them; other objects need a public instance property of that name.
        /// </summary>
        private bool IsPropertyExist(object data, string propertyName)
        {
            if (data is ExpandoObject)
                return ((IDictionary<string, object>)data).ContainsKey(propertyName);

            return data.GetType().GetProperty(propertyName) != null;
        }

        /// <summary>
        /// Hashing the same text that equality compares keeps equal keys in the same hash bucket.
        /// </summary>
        public override int GetHashCode()
        {
            return this.ToString().GetHashCode();
        }

        public bool Equals(ShippingDetailGroupKey other)
        {
            // An other key with every field blank renders an empty string and is unequal here.
            if (other == null || string.IsNullOrWhiteSpace(other.ToString()))
            {
                return false;
            }
            return this.ToString() == other.ToString();
        }

        public override bool Equals(object obj)
        {
            var temp = obj as ShippingDetailGroupKey;
            if (temp == null)
            {
                return false;
            }
            return this.ToString() == temp.ToString();
        }

        public override string ToString()
        {
            // Builds the identity of the key; blank fields are skipped and each value carries its
            // label, so a lot value cannot match the same value in another field. Example: owner
            // A, SKU S1, only LOT_ATTR01 L gives 货主[A]货品[S1]批次属性01[L].
            var strb = new StringBuilder();
            if (!string.IsNullOrWhiteSpace(this.OWNER_ID))
            {
                strb.AppendFormat("货主[{0}]", this.OWNER_ID);
            }

            if (!string.IsNullOrWhiteSpace(this.SKU_ID))
            {
                strb.AppendFormat("货品[{0}]", this.SKU_ID);
            }

            if (!string.IsNullOrWhiteSpace(this.EXTERNAL_LOT))
            {
                strb.AppendFormat("外部批号[{0}]", this.EXTERNAL_LOT);
            }

            if (!string.IsNullOrWhiteSpace(this.LOT_ATTR01))
            {
                strb.AppendFormat("批次属性01[{0}]", this.LOT_ATTR01);
            }

            return strb.ToString();
        }
    }
}
