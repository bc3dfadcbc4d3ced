/*
 * Groups string constants in two nested static classes, and every constant's value is spelled the
 * same as its own name.
 */
namespace SCM.WMS7.DTO.Query.RWTasks
{
    public static class ConstValue
    {
        public static class JavaInterface
        {
            public const string CELL131_SHIFT_CHECK = "CELL131_SHIFT_CHECK";
            public const string NEWSPLIT = "NEWSPLIT";
            public const string SPLIT = "SPLIT";
        }
        /// <summary>
        /// Module type codes are kept apart from the interface names above.
        /// </summary>
        public static class ConstModuleType
        {
            public const string INV_LPN = "INV_LPN";
            public const string INV_MOVE_TASK = "INV_MOVE_TASK";
            public const string SHIPPING_PICK = "SHIPPING_PICK";
            public const string SOURCE = "SOURCE";
        }
    }
}
