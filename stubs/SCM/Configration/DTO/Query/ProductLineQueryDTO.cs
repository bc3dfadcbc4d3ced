// Stand-in for another system of the suite (SCM.Configration.DTO.Query), which can't be had: declared from its uses in src/.
namespace SCM.Configration.DTO.Query
{
    /// <summary>A product line of the configuration system (ProductLine/Search).</summary>
    public class ProductLineQueryDTO
    {
        /// <summary>UDF 6 of the product line ("是" = attachments may be added, AlreLiaService.IsCanAttachment).</summary>
        public string PRODUCT_LINE_UDF6 { get; set; }
    }
}
