using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Security.Cryptography;

namespace GARNOTIA.Security {

	public enum CredentialType {
		UsernamePassword,
		Domain
	}

	public enum CredentialPersistence {
		LocalComputer
	}

	/// <summary>
	/// A stored user name and password, named by its target. Save and Delete write through to the
	/// store file, so a saved credential outlives the process.
	/// </summary>
	public class Credential: IDisposable {

	#region Member Variables
		CredentialType type;
		CredentialPersistence persistence;
	#endregion

	#region Constructor

		public Credential(string targetName, CredentialType type, string userName, SecureString password, CredentialPersistence persistence, string description) {
			if (targetName == null) {
				throw new ArgumentNullException("targetName");
			}
			TargetName = targetName;
			this.type = type;
			UserName = userName;
			Password = password;
			this.persistence = persistence;
			Description = description;
		}

	#endregion

	#region Properties

		public string TargetName { get; private set; }
		public string UserName { get; private set; }
		public SecureString Password { get; private set; }
		public string Description { get; private set; }
		public DateTime LastWriteTime { get; private set; }

	#endregion

	#region Methods

		/// <summary>
		/// Adds the credential to the store, replacing one of the same target name.
		/// </summary>
		public void Save() {
			LastWriteTime = DateTime.Now;
			lock (CredentialStore.SyncRoot) {
				List<Credential> all = CredentialStore.Load();
				all.RemoveAll(c => CredentialStore.SameName(c.TargetName, TargetName));
				all.Add(this);
				CredentialStore.Store(all);
			}
		}

		/// <summary>
		/// Removes the credential of this target name from the store; a missing one is ignored.
		/// </summary>
		public void Delete() {
			lock (CredentialStore.SyncRoot) {
				List<Credential> all = CredentialStore.Load();
				if (all.RemoveAll(c => CredentialStore.SameName(c.TargetName, TargetName)) > 0) {
					CredentialStore.Store(all);
				}
			}
		}

		public void Dispose() {
			if (Password != null) {
				Password.Dispose();
			}
		}

		internal void Write(BinaryWriter w) {
			w.Write(TargetName);
			w.Write((int)type);
			w.Write(UserName ?? "");
			w.Write(Password.GetString() ?? "");
			w.Write((int)persistence);
			w.Write(Description ?? "");
			w.Write(LastWriteTime.Ticks);
		}

		internal static Credential Read(BinaryReader r) {
			Credential c = new Credential(r.ReadString(), (CredentialType)r.ReadInt32(), r.ReadString(), r.ReadString().GetSecureString(), (CredentialPersistence)r.ReadInt32(), r.ReadString());
			c.LastWriteTime = new DateTime(r.ReadInt64());
			return c;
		}

	#endregion
	}

	/// <summary>
	/// The store file under the user's application data folder. Its whole content is encrypted for
	/// the current user with ProtectedData.
	/// </summary>
	internal static class CredentialStore {

		internal static readonly object SyncRoot = new object();
		internal static string FileName = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GARNOTIA"), "credentials.dat");

		// Target names compare case-insensitively, as in the Windows credential store.
		internal static bool SameName(string a, string b) {
			return string.Compare(a, b, StringComparison.OrdinalIgnoreCase) == 0;
		}

		internal static List<Credential> Load() {
			List<Credential> all = new List<Credential>();
			if (!File.Exists(FileName)) {
				return all;
			}
			byte[] data = ProtectedData.Unprotect(File.ReadAllBytes(FileName), null, DataProtectionScope.CurrentUser);
			using (BinaryReader r = new BinaryReader(new MemoryStream(data))) {
				for (int count = r.ReadInt32(); count > 0; count--) {
					all.Add(Credential.Read(r));
				}
			}
			return all;
		}

		internal static void Store(List<Credential> all) {
			MemoryStream ms = new MemoryStream();
			using (BinaryWriter w = new BinaryWriter(ms)) {
				w.Write(all.Count);
				foreach (Credential c in all) {
					c.Write(w);
				}
			}
			Directory.CreateDirectory(Path.GetDirectoryName(FileName));
			File.WriteAllBytes(FileName, ProtectedData.Protect(ms.ToArray(), null, DataProtectionScope.CurrentUser));
		}
	}
}
