/*
 * Adds nothing to WorkbenchOptions, so it carries the same settings under its own type.
 */
namespace SCM.WMS7.DTO.Options
{
    public class PutawayTaskWorkbenchOptions : WorkbenchOptions
    {
    }
}
