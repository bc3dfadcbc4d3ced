using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The pos_trans_reponse_record row as the UI edits and lists it (registered against pos_trans_reponse_record with AddModelDto in RegisterOraModel).
    /// </summary>
    public class PosTransReponseRecordQueryDTO
    {
    }
}
