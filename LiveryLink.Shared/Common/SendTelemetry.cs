/*
 * Telemetry levels: everything, anonymous data only, or nothing.
 */
namespace LiveryLink.Common {

	public enum SendTelemetry {
		All,
		Anonymous,
		None
	}
}
