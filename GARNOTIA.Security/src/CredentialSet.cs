using System;
using System.Collections;
using System.Collections.Generic;

namespace GARNOTIA.Security {
	/// <summary>
	/// The stored credentials whose target name matches the filter, read when the set is made. A
	/// filter ending in '*' matches every name starting with what comes before it; otherwise the
	/// whole name must match. Null matches all.
	/// </summary>
	public class CredentialSet: IEnumerable<Credential> {

		List<Credential> credentials;

		public CredentialSet(string filter) {
			lock (CredentialStore.SyncRoot) {
				credentials = CredentialStore.Load();
			}
			if (filter != null) {
				bool prefix = filter.EndsWith("*");
				string name = prefix ? filter.Substring(0, filter.Length - 1) : filter;
				credentials.RemoveAll(c => prefix ? !c.TargetName.StartsWith(name, StringComparison.OrdinalIgnoreCase) : !CredentialStore.SameName(c.TargetName, name));
			}
		}

		public IEnumerator<Credential> GetEnumerator() {
			return credentials.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator() {
			return GetEnumerator();
		}
	}
}
