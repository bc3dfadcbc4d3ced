// Stand-in for the outside library Aspose.Cells, which no registry serves: declared from its uses in src/.
namespace Aspose.Cells
{
    public class SaveFormat
    {
    }
}
