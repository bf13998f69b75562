/*
 * Reads the process path and environment variables through a replaceable interface.
 */
namespace LiveryLink.Common {
	public interface IEnvironment {
		string ProcessPath { get; }
		string GetEnvironmentVariable( string variable );
	}
}
