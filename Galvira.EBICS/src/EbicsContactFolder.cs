using System;
using System.Collections;
using System.IO;
using Galvira.Crypto;

namespace Galvira.EBICS
{
	/// <summary>
	/// Represents a folder that contains serialized EBICS contacts.
	/// </summary>
	
	public class EbicsContactFolder : IEbicsContactFolder
	{
		/// <summary>
		/// Created lazily on first access and then shared; the getter takes no lock, so two threads
		/// racing on first access can each build an instance.
		/// </summary>
		private static EbicsContactFolder g_aDefault = null;

		public static EbicsContactFolder Default {
			get {
				if (g_aDefault == null) {
					// The folder is placed under the per-user roaming application data directory,
					// and CreateDirectory does nothing if it already exists.
					string sRoot = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
					string sPath = System.IO.Path.Combine(sRoot, "Galvira" + Path.DirectorySeparatorChar + "EBICS");
					Directory.CreateDirectory(sPath);
					g_aDefault = new EbicsContactFolder(sPath, null);
				}
				return g_aDefault;
			}
		}

		private ArrayList m_vContactList;
		private string m_sContactsPath;
		private string m_sSuffix;
		private const string DEFAULTSUFFIX = ".xml";

		public EbicsContactFolder(string sContactsPath, string sSuffix)
		{
			if (sContactsPath == null) throw new ArgumentNullException();
			m_sContactsPath = sContactsPath;
			// A null suffix falls back to ".xml"; the suffix is used both as the file search
			// pattern and when building save file names.
			m_sSuffix = (sSuffix != null) ? sSuffix : DEFAULTSUFFIX;

			// The constructor reads every matching file at once, so a missing folder makes
			// construction throw.
			Refresh();
		}

		#region Public properties

		/// <summary>
		/// Number of contacts in the contact folder.
		/// </summary>

		public int Count {
			get {
				return m_vContactList.Count;
			}
		}

		/// <summary>
		/// Pathname of the folder containing the contact files.
		/// </summary>
		/// <value>This property is always valid.</value>

		public string ContactsPath {
			get {
				return m_sContactsPath;
			}
		}

		/// <summary>
		/// File suffix used by the contact folder.
		/// </summary>
		/// <value>
		/// The file suffix of the files that make up the contact folder:
		/// If the suffix has been set to null in the constructor, this
		/// property returns <see cref="DEFAULTSUFFIX"/>.</value>

		public string Suffix {
			get {
				return m_sSuffix;
			}
		}

		#endregion

		/// <summary>
		/// Reload the contact list from the contact folder.
		/// </summary>

		public void Refresh()
		{
			// The new list is built aside and swapped in only at the end, so enumerators over the
			// old list see no changes while loading runs.
			ArrayList vContactList = new ArrayList();

			string[] vFiles = Directory.GetFiles(m_sContactsPath, "*" + m_sSuffix);
			foreach (string sFileName in vFiles) {
				EbicsContact aContact = new EbicsContact();
				try {
					// Every file is parsed with version H003, the same version used when saving.
					aContact.Load(sFileName, EbicsVersion.H003);
				}
				catch {
					// Skip files that are not contact files.
					continue;
				}

				// A file with no stored contact name takes its file name without the extension,
				// which for saved contacts is the contact GUID.
				if (aContact.ContactName == null) {
					aContact.ContactName = Path.GetFileNameWithoutExtension(sFileName);
				}

				aContact.ContactFolder = this;
				vContactList.Add(aContact);
			}

			m_vContactList = vContactList;
		}

		#region IEbicsContactFolder Members

		public IEnumerator GetEnumerator()
		{
			return m_vContactList.GetEnumerator();
		}

		public void CopyTo(Array vArray, int nIndex)
		{
			m_vContactList.CopyTo(vArray, nIndex);
		}

		public bool IsSynchronized {
			get { return m_vContactList.IsSynchronized; }
		}

		public object SyncRoot {
			get { return m_vContactList.SyncRoot; }
		}

		public void Add(EbicsContact aContact)
		{
			if (aContact == null) throw new ArgumentNullException();
			// A contact may belong to only one folder; it must be removed from its current one
			// before it is added here.
			if (aContact.ContactFolder != null) throw new InvalidOperationException();

			// The file is written before the contact is listed, so a failed save leaves the list
			// unchanged.
			_SaveContact(aContact);
			m_vContactList.Add(aContact);
			aContact.ContactFolder = this;
		}

		public void Update(EbicsContact aContact)
		{
			if (aContact == null) throw new ArgumentNullException();
			if (aContact.ContactFolder != this) throw new InvalidOperationException();

			_SaveContact(aContact);
		}

		public void Remove(EbicsContact aContact)
		{
			if (aContact == null) throw new ArgumentNullException();
			if (aContact.ContactFolder != this) throw new InvalidOperationException();

			// File.Delete does not throw when the file is missing, so removing an unsaved contact
			// still takes it out of the list.
			File.Delete(_GetFileName(aContact));
			m_vContactList.Remove(aContact);
			aContact.ContactFolder = null;
		}

		/// <summary>
		/// This is a linear search with an exact, case-sensitive match that returns the first hit;
		/// duplicate names are possible, and null matches a null name.
		/// </summary>
		public EbicsContact Find(string sContactName)
		{
			foreach (EbicsContact aContact in m_vContactList) {
				if (aContact.ContactName == sContactName) {
					return aContact;
				}
			}
			return null;
		}

		#endregion
		#region Internal functions

		private void _SaveContact(EbicsContact aContact)
		{
			string sFileName = _GetFileName(aContact);
			aContact.Save(sFileName, EbicsVersion.H003);
		}

		/// <summary>
		/// Files are named by ContactGuid rather than by name, so renaming a contact keeps the same
		/// file.
		/// </summary>
		private string _GetFileName(EbicsContact aContact)
		{
			string sBaseName = aContact.ContactGuid.ToString();
			return Path.Combine(m_sContactsPath, sBaseName + m_sSuffix);
		}

		#endregion
	}
}
