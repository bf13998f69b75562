/*
 * Contract for loaded settings, with first-run checks, version checks and saving that can stamp a
 * version.
 */
using LiveryLink.Common;
using System;

namespace LiveryLink.Common.Config {

	public interface ISettings<T> where T : class, new() {

		T Instance { get; }
		bool IsFirstRun { get; }
		bool HasUpdateFailed( Version currentAppVersion );
		bool IsOldVersion( Version currentAppVersion );

		void Save( Version version = null );
	}
}
