/*
 * Carries only a scan record's GUID, held as a string.
 */
namespace SCM.WMS7.DTO.Query
{
    public class TTBarcodeVerScanRecordQueryDTO
    {
        public string GUID { get; set; }
    }
}
