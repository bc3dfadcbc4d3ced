namespace SCM.WMS7.DTO.Api.Attachment
{
    /// <summary>
    /// The business record uploaded files belong to: its module, order (and external and related order), GUID,
    /// attachment type and relation, and the owner, vendor, customer, carrier, SKU and external lot it concerns.
    /// </summary>
    public class ModuleInfo
    {
        public string Module { get; set; }
        public string Id { get; set; }
        public string ExternalId { get; set; }
        public string RelatedId { get; set; }
        public string RelatedKey { get; set; }
        public string Relatedtype { get; set; }
        public string GUID { get; set; }
        public string AttachType { get; set; }
        public string OwnerId { get; set; }
        public string VendorId { get; set; }
        public string CustomerId { get; set; }
        public string CarrierId { get; set; }
        public string SkuId { get; set; }
        public string ExternalLot { get; set; }
    }
}
