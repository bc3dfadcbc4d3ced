namespace SCM.WMS7.DTO.Other
{
    public class LoadTransferDetailDTO
    {
        public string CUSTOMER_ID { get; set; }
        public string CUSTOMER_NAME { get; set; }
        public string ID { get; set; }
        public string LOAD_ID { get; set; }
        public string LOC_CONVERGE { get; set; }
        public string LOC_ID { get; set; }
        public string OWNER_ID { get; set; }
        public decimal? QTY { get; set; }
        public string SHIPPING_CONTAINER_ID { get; set; }
        public string SITE_ID { get; set; }
        public string TO_OWNER_ID { get; set; }
        public string TO_SITE_ID { get; set; }

        /// <summary>A new object of <paramref name="type"/> with this line's values copied by name.</summary>
        public object MapperTo(System.Type type)
        {
            return global::Quantum.FrameWorkCore.EFEx.AutoMapperTool.MapToType(this, type);
        }
    }
}
