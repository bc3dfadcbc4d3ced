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

        public const string TAB_SHIPPING_ORDER = "shipping_order";
        public const string TAB_SHIPPING_ORDER_DETAIL = "shipping_order_detail";
        public const string TAB_SHIPPING_PICK_DETAIL = "shipping_pick_detail";
        public const string TAB_SHIPPING_PROCESS_LIST = "shipping_process_list";
        public const string TAB_SHIPPING_STOCKUP_DETAIL = "shipping_stockup_detail";

        /// <summary>Y/N flags stored as text.</summary>
        public static class StringBool
        {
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
            public const string 订单任务WAVE = "WAVE";
        }
    }
}
