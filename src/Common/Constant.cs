/*
 * Holds shared string constants for the WMS service: yes/no flags, comparison targets, table names
 * and small code sets grouped in nested static classes. All of them are compile-time constants, so
 * every caller embeds the value itself, and changing one takes effect only in assemblies rebuilt
 * against it.
 */
namespace SCM.WMS7.Service.Common
{
    /// <summary>
    /// 常量类
    /// </summary>
    public sealed class Constant
    {
        /// <summary>
        /// WMS系统名称
        /// </summary>
        public const string SYS_NAME = "WMS";

        /// <summary>
        /// Stock-up rule types (v_shipping_stockup_detail_info.RULE_TYPE). No file shows their stored codes, so each
        /// code is its name.
        /// </summary>
        public static class RuleType
        {
            /// <summary>
            /// Each value is made with nameof, so it always equals the member's own identifier
            /// text, Chinese identifiers included, and renaming a member also changes the value it
            /// stores and compares against.
            /// </summary>
            public const string LIFO = nameof(LIFO);
            public const string FIFO = nameof(FIFO);
            public const string FEFO = nameof(FEFO);
            public const string LP拣货 = nameof(LP拣货);
            public const string CASE拣货 = nameof(CASE拣货);
            public const string 按订单拣货 = nameof(按订单拣货);
            public const string 按件拣货 = nameof(按件拣货);
            public const string 按箱拣货 = nameof(按箱拣货);
            public const string 多货整车拣货 = nameof(多货整车拣货);
            public const string 多货零担拣货 = nameof(多货零担拣货);
        }

        /// <summary>
        /// The location area of the inventory-merge area, sent to WCS beside "CP1" (OutboundInfoService.66: "获取 CP1 和C5").
        /// </summary>
        public const string InventoryMergeLocAreaID = "C5";

        /// <summary>
        /// Y, YES, YORN_Y, DEF_Y and TARGE_Y all hold the same "Y", and NO and DEF_N the same "N",
        /// so a comparison against any one of them gives the same result.
        /// </summary>
        public const string Y = "Y";
        public const string YES = "Y";
        public const string NO = "N";
        public const string YORN_Y = "Y";
        public const string DEF_Y = "Y";
        public const string DEF_N = "N";

        public const string TARGE_Y = "Y";
        public const string TARGE_O = "O";
        public const string TARGE_30 = "30";
        public const string TARGE_150 = "150";
        public const string TARGE_160 = "160";
        public const string TARGE_EMPTY_STR = "";
        public const string SPLIT_SIGN_COMMA = ",";

        /// <summary>
        /// Table names are kept as plain lower-case strings for code that refers to a table by its
        /// name rather than by its entity type.
        /// </summary>
        public const string TAB_SHIPPING_ORDER = "shipping_order";
        public const string TAB_SHIPPING_ORDER_DETAIL = "shipping_order_detail";
        public const string TAB_SHIPPING_PICK_DETAIL = "shipping_pick_detail";
        public const string TAB_SHIPPING_PROCESS_LIST = "shipping_process_list";
        public const string TAB_SHIPPING_STOCKUP_DETAIL = "shipping_stockup_detail";

        /// <summary>Y/N flags stored as text.</summary>
        public static class StringBool
        {
            /// <summary>
            /// These hold the same values as the top-level Y and NO constants, grouped under one
            /// class name.
            /// </summary>
            public const string Y = "Y";
            public const string N = "N";
        }

        /// <summary>Excess stock-up status codes.</summary>
        public static class ExcessStockupStatus
        {
            public const string Y = "Y";
            public const string C = "C";
        }

        /// <summary>Operation-log message types.</summary>
        public static class MessageType
        {
            /// <summary>
            /// The member name is Chinese, but its value is the plain text "WAVE", unlike RuleType,
            /// whose values repeat their names.
            /// </summary>
            public const string 订单任务WAVE = "WAVE";
        }
    }
}
