/*
 * A stored credential. It adds category, user name, email, password, previous password, URL, notes
 * and creation and modification times to the base item. Its Name is "Category : Title", built on
 * first read and cleared whenever either part changes. Most setters turn null into empty and stamp
 * LastModified with the local time on a real change. Load reads these fields after the base fields
 * and restores the saved dates last.
 */
using System;
using System.Xml;
using System.Globalization;

namespace AlneNex.SlimPasswords
{
	internal class PasswordItem : LaunchableItem
	{
		

		public PasswordItem(PasswordStore store)
		{
			if (store == null)
				throw new ArgumentNullException("store");

			m_store = store;
			// Only Created is stamped here; LastModified keeps DateTime's default until a change
			// or Load sets it.
			Created = DateTime.Now;
		}

		/// <summary>
		/// The base constructor sets Title, which calls the OnTitleChanged override before this
		/// body runs. So a non-empty name also stamps LastModified.
		/// </summary>
		public PasswordItem(PasswordStore store, string name)
			: base(name)
		{
			if (store == null)
				throw new ArgumentNullException("store");

			m_store = store;
			Created = DateTime.Now;
		}

		public string Category
		{
			get
			{
				return m_category;
			}

			set
			{
				if (value == null)
					value = string.Empty;
				
				if (value != m_category)
				{
					m_category = value;
					OnCategoryChanged();
				}
			}
		}

		/// <summary>
		/// Clearing m_name makes Name rebuild with the new category on its next read.
		/// </summary>
		protected virtual void OnCategoryChanged()
		{
			LastModified = DateTime.Now;
			m_name = null;
		}

		public DateTime Created
		{
			get;
			private set;
		}

		public override string Description
		{
			get
			{
				return string.Empty;
			}
		}

		public string Email
		{
			get
			{
				return m_email;
			}
			set
			{
				if (value == null)
					value = string.Empty;

				if (value != m_email)
				{
					m_email = value;
					OnEmailChanged();
				}
			}
		}

		protected virtual void OnEmailChanged()
		{
			LastModified = DateTime.Now;
		}

		public DateTime LastModified
		{
			get;
			private set;
		}

		public override string Name
		{
			get
			{
				// Example: category "Bank" and title "Main" give "Bank : Main"; an empty category
				// gives " : Main".
				if (m_name == null)
				{
					m_name = this.Category + " : " + Title;
				}

				return m_name;
			}
		}

		public string Notes
		{
			get
			{
				return m_notes;
			}

			set
			{
				if (value == null)
					value = string.Empty;

				if (value != m_notes)
				{
					m_notes = value;
					OnNotesChanged();
				}
			}
		}

		protected virtual void OnNotesChanged()
		{
			LastModified = DateTime.Now;
		}

		public string Password
		{
			get
			{
				return m_password;
			}

			set
			{
				if (value == null)
					value = string.Empty;

				if (value != m_password)
				{
					m_password = value;
					OnPasswordChanged();
				}
			}
		}

		protected virtual void OnPasswordChanged()
		{
			LastModified = DateTime.Now;
		}

		public string PreviousPassword
		{
			get
			{
				return m_previousPassword;
			}

			set
			{
				if (value == null)
					value = string.Empty;

				if (value != m_previousPassword)
				{
					m_previousPassword = value;
					OnPreviousPasswordChanged();
				}
			}
		}

		/// <summary>
		/// Unlike the other setters, a change here does not stamp LastModified.
		/// </summary>
		protected virtual void OnPreviousPasswordChanged()
		{
			
		}

		public PasswordStore Store
		{
			get
			{
				return m_store;
			}
		}

		public string UrlAddress
		{
			get
			{
				return m_urlAddress;
			}

			set
			{
				if (value == null)
					value = string.Empty;

				if (value != m_urlAddress)
				{
					m_urlAddress = value;
					OnUrlAddressChanged();
				}
			}
		}

		protected virtual void OnUrlAddressChanged()
		{
			LastModified = DateTime.Now;
		}

		public string UserName
		{
			get
			{
				return m_userName;
			}

			set
			{
				if (value == null)
					value = string.Empty;

				if (value != m_userName)
				{
					m_userName = value;
					OnUserNameChanged();
				}
			}
		}

		protected virtual void OnUserNameChanged()
		{
			LastModified = DateTime.Now;
		}

		/// <summary>
		/// Returns false without reading anything more if the base fields fail. Exceptions from the
		/// fields below propagate; only unparsable dates are swallowed.
		/// </summary>
		public override bool Load(XmlNode parentNode)
		{
			if (!base.Load(parentNode))
			{
				return false;
			}

			m_suspendDateUpdates = true;
			try
			{
				XmlNode currentNode = parentNode.SelectSingleNode("Category");
				if (currentNode != null)
				{
					Category = currentNode.InnerText;
				}

				currentNode = parentNode.SelectSingleNode("UserName");
				if (currentNode != null)
				{
					UserName = currentNode.InnerText;
				}

				currentNode = parentNode.SelectSingleNode("Email");
				if (currentNode != null)
				{
					Email = currentNode.InnerText;
				}

				currentNode = parentNode.SelectSingleNode("Password");
				if (currentNode != null)
				{
					// Password and PreviousPassword are written straight to their fields, so no
					// change handler runs for them.
					m_password = currentNode.InnerText;
				}

				currentNode = parentNode.SelectSingleNode("PreviousPassword");
				if (currentNode != null)
				{
					m_previousPassword = currentNode.InnerText;
				}

				currentNode = parentNode.SelectSingleNode("UrlAddress");
				if (currentNode != null)
				{
					UrlAddress = currentNode.InnerText;
				}

				currentNode = parentNode.SelectSingleNode("Notes");
				if (currentNode != null)
				{
					Notes = currentNode.InnerText;
				}

				// Created and LastModified are read after every setter above, so the times those
				// setters stamped are replaced by the saved ones. The invariant culture matches
				// the format Save writes.
				currentNode = parentNode.SelectSingleNode("Created");
				if (currentNode != null)
				{
					try
					{
						Created = DateTime.Parse(currentNode.InnerText, DateTimeFormatInfo.InvariantInfo, DateTimeStyles.None);
					}
					catch
					{
						// Do not update the field if 
						// no date could be parsed.
					}
				}

				currentNode = parentNode.SelectSingleNode("LastModified");
				if (currentNode != null)
				{
					try
					{
						LastModified = DateTime.Parse(currentNode.InnerText, DateTimeFormatInfo.InvariantInfo, DateTimeStyles.None);
					}
					catch
					{
						// Do not update the field if 
						// no date could be parsed.
					}
				}
			}
			finally
			{
				m_suspendDateUpdates = false;
			}

			return true;
		}

		public override void Save(XmlWriter writer)
		{
			base.Save(writer);

			// Empty fields are left out; on Load they stay at their empty defaults.
			if (Category.Length > 0)
			{
				writer.WriteElementString("Category", Category);
			}
			if (UserName.Length > 0)
			{
				writer.WriteElementString("UserName", UserName);
			}
			if (Email.Length > 0)
			{
				writer.WriteElementString("Email", Email);
			}
			if (Password.Length > 0)
			{
				writer.WriteElementString("Password", Password);
			}
			if (PreviousPassword.Length > 0)
			{
				writer.WriteElementString("PreviousPassword", PreviousPassword);
			}
			if (UrlAddress.Length > 0)
			{
				writer.WriteElementString("UrlAddress", UrlAddress);
			}
			if (Notes.Length > 0)
			{
				writer.WriteElementString("Notes", Notes);
			}

			// The invariant general format keeps whole seconds only, so a save and load drops
			// fractions of a second.
			writer.WriteElementString("Created", Created.ToString(DateTimeFormatInfo.InvariantInfo));
			writer.WriteElementString("LastModified", LastModified.ToString(DateTimeFormatInfo.InvariantInfo));
		}

		/// <summary>
		/// The name is reset and the stamp made before base raises TitleChanged, so handlers
		/// already see the new Name.
		/// </summary>
		protected override void OnTitleChanged()
		{
			LastModified = DateTime.Now;
			m_name = null;
			base.OnTitleChanged();
		}



		private bool m_suspendDateUpdates = false;

		private string m_category = string.Empty;
		private string m_email = string.Empty;
		/// <summary>
		/// Null means Name must be rebuilt on its next read.
		/// </summary>
		private string m_name;
		private string m_notes = string.Empty;
		private string m_password = string.Empty;
		private string m_previousPassword = string.Empty;
		private PasswordStore m_store;
		private string m_urlAddress = string.Empty;
		private string m_userName = string.Empty;
	}
}
