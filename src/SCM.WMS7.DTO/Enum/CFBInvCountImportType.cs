/*
 * SKU is 0 and the default. The combined keys run from 5 to 7, so inserting a member before them
 * shifts their values.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum CFBInvCountImportType
    {
        SKU,
        Location,
        ExternalLot,
        Batch,
        ExpireDate,
        ExternalLotAndEXPIRE_DATEPRODUCE_DATE,
        ExternalLotAndEXPIRE_DATE,
        EXPIRE_DATEAndPROCUDE_DATE,
    }
}
