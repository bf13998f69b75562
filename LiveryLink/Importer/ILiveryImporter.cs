/*
 * Contract for an importer whose Import task yields an integer result.
 */
namespace LiveryLink.Importer
{
    using System.Threading.Tasks;

    public interface ILiveryImporter
    {
        Task<int> Import();
    }
}
