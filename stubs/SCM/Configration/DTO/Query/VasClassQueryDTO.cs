// Stand-in for another system of the suite (SCM.Configration.DTO.Query), which can't be had: declared from its uses in src/.
namespace SCM.Configration.DTO.Query
{
    public class VasClassQueryDTO
    {
        public string VAS_CLASS_ID { get; set; }
        public string GROUP_ID { get; set; }
        public string SEQ_NO { get; set; }
        public string FROM_LOT_ATTRIBUTE { get; set; }
        public string TO_LOT_ATTRIBUTE { get; set; }
        public string VAS_CLASS_NAME { get; set; }
        public string GROUP_NAME { get; set; }
        public string FROM_LOT_ATTRIBUTE_NAME { get; set; }
        public string TO_LOT_ATTRIBUTE_NAME { get; set; }

        /// <summary>The names of the fields a search of VAS classes may filter on.</summary>
        public static class Attribute
        {
            public const string IS_ACTIVE = "IS_ACTIVE";
            public const string GROUP_ID = "GROUP_ID";
        }
    }
}
