/*
 * Holds the dcsuf fields of a livery manifest; Author and Download may be null.
 */
namespace LiveryLink.Importer.DcsLm;

public class DcsUserFile
{
    public int Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public string? Author { get; set; }
    public string? Download { get; set; }
}
