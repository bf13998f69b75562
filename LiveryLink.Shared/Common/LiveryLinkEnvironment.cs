/*
 * Implements IEnvironment by forwarding the process path and environment variable lookups directly
 * to System.Environment.
 */
namespace LiveryLink.Common;

public class LiveryLinkEnvironment : IEnvironment
{
    public string ProcessPath => Environment.ProcessPath;

    public string GetEnvironmentVariable(string variable) => Environment.GetEnvironmentVariable(variable);
}
