// Stand-in for the outside library Aspose.Cells (its SaveFormat enum), which needs a paid licence: declared from its uses in src/.
namespace Aspose.Cells
{
    public enum SaveFormat
    {
        Excel97To2003,
    }
}
