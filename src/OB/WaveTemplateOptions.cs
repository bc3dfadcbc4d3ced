/*
 * Two flags with no logic; each reads false until set.
 */
namespace SCM.WMS7.Service.OB
{
    public class WaveTemplateOptions
    {
        public bool IsB2BOrB2CExec { get; set; }
        public bool IsStandardWaveTemplateExec { get; set; }
    }
}
