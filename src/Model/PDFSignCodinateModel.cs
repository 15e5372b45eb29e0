/*
 * Holds a signature box's nullable corner coordinates and the page number they apply to.
 */
namespace Esigner.Model;

public class PDFSignCodinateModel
{
    public int? startX { get; set; }
    public int? startY { get; set; }
    public int? endX { get; set; }
    public int? endY { get; set; }
    public int pageNumber { get; set; }
}
