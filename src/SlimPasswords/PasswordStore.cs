/*
 * Holds the password items in memory with a second list of ItemStrength wrappers, one per item,
 * that a search ranks by typed command. Adding and deleting keep the two lists in step.
 * UpdateStrengths either sorts by name for an empty command or rescores and sorts strongest first.
 * Load and Save convert the items to and from XML, passed through a Deflate stream and an
 * AesStream keyed by the given password, in reverse order on load. Failures are traced and
 * rethrown as ApplicationException with a message for the user.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Xml;
using AlneNex.Utils;

namespace AlneNex.SlimPasswords
{
	internal class PasswordStore
	{
		public PasswordStore()
		{

		}

		/// <summary>
		/// Both arguments must be non-empty; the parameterless constructor leaves both empty.
		/// </summary>
		public PasswordStore(string fileName, string password)
		{
			if (fileName == null)
				throw new ArgumentNullException("fileName");
			if (fileName.Length == 0)
				throw new ArgumentException("The fileName cannot be empty.", "fileName");
			if (password == null)
				throw new ArgumentNullException("password");
			if (password.Length == 0)
				throw new ArgumentException("The password cannot be empty.", "password");

			m_fileName = fileName;
			m_mainPassword = password;
		}

		public string FileName
		{
			get
			{
				return m_fileName;
			}
		}

		internal string MainPassword
		{
			get
			{
				return m_mainPassword;
			}
		}

		public IEnumerable<ItemStrength> Strengths
		{
			get
			{
				return m_strengths;
			}
		}

		public IEnumerable<PasswordItem> Passwords
		{
			get
			{
				return m_passwords;
			}
		}

		/// <summary>
		/// No duplicate check is made: adding the same item twice gives two entries and two
		/// wrappers.
		/// </summary>
		public void AddPasswordItem(PasswordItem item)
		{
			m_passwords.Add(item);
			m_strengths.Add(new ItemStrength(item));
		}

		public void DeletePasswordItem(PasswordItem item)
		{
			// List.Remove removes only the first equal entry. The wrapper is looked for only when
			// an item was actually removed.
			if(m_passwords.Remove(item))
			{
				ItemStrength foundStrength = m_strengths.Find(delegate(ItemStrength itemStrength) 
				{ 
					return itemStrength.Item == item; // Compare references instead of using Equals method.
				});
				
				if(foundStrength != null)
				{
					m_strengths.Remove(foundStrength);
				}
			}
		}

		/// <summary>
		/// With an empty command nothing is rescored: wrappers are ordered by Name ignoring case
		/// and keep their old scores. Otherwise every wrapper is rescored and sorted through
		/// CompareTo, highest first. List.Sort is not stable, so equal scores may change order.
		/// </summary>
		public void UpdateStrengths(string command)
		{
			if(string.IsNullOrEmpty(command))
			{
				m_strengths.Sort(delegate(ItemStrength first, ItemStrength second) 
				{ 
					return string.Compare(first.Item.Name, second.Item.Name, true); 
				});
				return;
			}

			foreach(ItemStrength itemStrength in m_strengths)
			{
				itemStrength.UpdateStrength(command);
			}

			m_strengths.Sort();
		}


		/// <summary>
		/// The current items are cleared only after the whole document has been read, so a file
		/// that fails to decrypt or parse leaves them in place. An item whose Load returns false or
		/// throws is skipped with a trace, and the rest still load.
		/// </summary>
		public void Load(string fileName, string password)
		{
			try
			{
				using (FileStream fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
				{
					using (AesStream aesStream = new AesStream(fileStream, password, 256, false))
					{
						using (DeflateStream deflateStream = new DeflateStream(aesStream, CompressionMode.Decompress))
						{
							XmlDocument xmlDoc = new XmlDocument();
							xmlDoc.Load(deflateStream);

							// The leading "//" lets PasswordStore sit at any depth in the
							// document.
							XmlNodeList itemNodes = xmlDoc.SelectNodes("//PasswordStore/Items/Item");

							m_passwords.Clear();
							m_strengths.Clear();

							foreach (XmlNode itemNode in itemNodes)
							{
								try
								{
									PasswordItem item = new PasswordItem(this);
									if (item.Load(itemNode))
									{
										m_passwords.Add(item);
										m_strengths.Add(new ItemStrength(item));
									}
								}
								catch (Exception ex)
								{
									System.Diagnostics.Trace.WriteLine("[EX] PasswordStore.Load: Loading an item threw an error.");
									System.Diagnostics.Trace.WriteLine(ex.Message);
								}
							}

							// FileName and MainPassword change only after a successful read.
							m_fileName = fileName;
							m_mainPassword = password;
						}
					}
				}
			}
			catch (System.Security.Cryptography.CryptographicException cryptEx)
			{
				// The handlers run in order from specific to general, so every failure reaches the
				// caller as an ApplicationException with the original as its inner exception.
				System.Diagnostics.Trace.WriteLine("[EX] PasswordStore.Load: CryptographicException.");
				System.Diagnostics.Trace.WriteLine(cryptEx.Message);
				throw new ApplicationException("Could not decrypt the password store file. The password is invalid.", cryptEx);
			}
			catch (FileNotFoundException fileEx)
			{
				System.Diagnostics.Trace.WriteLine("[EX] PasswordStore.Load: FileNotFoundException.");
				System.Diagnostics.Trace.WriteLine(fileEx.Message);
				throw new ApplicationException("The specified password store file does not exist.", fileEx);
			}
			catch (XmlException xmlEx)
			{
				System.Diagnostics.Trace.WriteLine("[EX] PasswordStore.Load: XmlException.");
				System.Diagnostics.Trace.WriteLine(xmlEx.Message);
				throw new ApplicationException("The specified file does not seem to be a valid slimKEYS password store file.", xmlEx);
			}
			catch (Exception ex)
			{
				System.Diagnostics.Trace.WriteLine("[EX] PasswordStore.Load: Loading and decrypting the password store threw an error.");
				System.Diagnostics.Trace.WriteLine(ex.Message);
				throw new ApplicationException("An unexpected error occurred reading your password store file.", ex);
			}
		}

		/// <summary>
		/// The nested usings dispose the innermost writer first. That order flushes XML into the
		/// Deflate stream and then the compressed bytes into AesStream; a different order would
		/// leave data unwritten.
		/// </summary>
		public void Save(Stream output, string password)
		{
			try
			{
				using (AesStream aesStream = new AesStream(output, password, 256, true))
				{
					using (DeflateStream deflateStream = new DeflateStream(aesStream, CompressionMode.Compress))
					{
						using (XmlWriter writer = XmlWriter.Create(deflateStream))
						{
							writer.WriteStartDocument();
							writer.WriteStartElement("PasswordStore");

							writer.WriteStartElement("Items");
							foreach (PasswordItem item in m_passwords)
							{
								writer.WriteStartElement("Item");
								item.Save(writer);
								writer.WriteEndElement();
							}
							writer.WriteEndElement();

							writer.WriteEndElement();
						}
					}
				}
			}
			catch (Exception ex)
			{
				System.Diagnostics.Trace.WriteLine("[EX] PasswordStore.Save: Encrypting and saving the password store threw an error.");
				System.Diagnostics.Trace.WriteLine(ex.Message);
				throw new ApplicationException("An unexpected error occurred writing your password store file.", ex);
			}
		}

		/// <summary>
		/// Writes the same layout as the stream overload. FileMode.Create replaces any existing
		/// file at this path, and FileName and MainPassword are left unchanged.
		/// </summary>
		public void Save(string fileName, string password)
		{
			try
			{
				using (FileStream fileStream = new FileStream(fileName, FileMode.Create))
				{
					using (AesStream aesStream = new AesStream(fileStream, password, 256, true))
					{
						using (DeflateStream deflateStream = new DeflateStream(aesStream, CompressionMode.Compress))
						{
							using (XmlWriter writer = XmlWriter.Create(deflateStream))
							{
								writer.WriteStartDocument();
								writer.WriteStartElement("PasswordStore");

								writer.WriteStartElement("Items");
								foreach (PasswordItem item in m_passwords)
								{
									writer.WriteStartElement("Item");
									item.Save(writer);
									writer.WriteEndElement();
								}
								writer.WriteEndElement();

								writer.WriteEndElement();
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				System.Diagnostics.Trace.WriteLine("[EX] PasswordStore.Save: Encrypting and saving the password store threw an error.");
				System.Diagnostics.Trace.WriteLine(ex.Message);
				throw new ApplicationException("An unexpected error occurred writing your password store file.", ex);
			}
		}


		/// <summary>
		/// Each item in m_passwords has exactly one wrapper in m_strengths; AddPasswordItem,
		/// DeletePasswordItem and Load all keep that pairing.
		/// </summary>
		private List<PasswordItem> m_passwords = new List<PasswordItem>();
		private List<ItemStrength> m_strengths = new List<ItemStrength>();

		private string m_fileName = string.Empty;
		private string m_mainPassword = string.Empty;
	}
}
