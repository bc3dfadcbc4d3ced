/*
 * Holds query criteria made of only a GUID string for an item material record.
 */
namespace SCM.WMS7.DTO.Query
{
    public class item_materialQueryDTO
    {
        public string GUID { get; set; }
    }
}
