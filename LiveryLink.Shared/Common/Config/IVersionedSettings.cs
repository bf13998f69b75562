/*
 * Version fields that FileSettings compares with the running app version.
 */
using LiveryLink.Common;
using System;

namespace LiveryLink.Common.Config {

	public interface IVersionedSettings {
		public Version Version { get; set; }
		public Version ExpectedVersion { get; set; }
	}
}
