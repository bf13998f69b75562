/*
 * Contract for a component returning installed modules as a ModuleCollection.
 */
namespace LiveryLink
{
    using LiveryLink.Core;

    public interface IModuleDetector
    {
        ModuleCollection GetInstalledModules();
    }
}
