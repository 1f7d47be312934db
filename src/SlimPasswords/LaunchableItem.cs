/*
 * Base for items picked by typed command. It holds an active flag, the last command used to launch
 * the item and a title, and each raises its own change event only when the stored value really
 * differs. Subclasses supply Name and Description and extend Load and Save, which read and write
 * these three values as child elements of an item's XML node.
 */
using System;
using System.Xml;

namespace AlneNex.SlimPasswords
{
	internal abstract class LaunchableItem
	{
		public LaunchableItem()
		{

		}

		/// <summary>
		/// The name an item is made with is its title.
		/// </summary>
		public LaunchableItem(string name)
		{
			Title = name;
		}

		public bool Active
		{
			get
			{
				return m_active;
			}
			set
			{
				if(value != m_active)
				{
					m_active = value;
					OnActiveChanged();
				}
			}
		}

		public event EventHandler ActiveChanged;

		protected virtual void OnActiveChanged()
		{
			if (ActiveChanged != null)
			{
				ActiveChanged(this, EventArgs.Empty);
			}
		}

		public string LastCommand
		{
			get
			{
				return m_lastCommand;
			}
			set
			{
				// Null becomes empty, so LastCommand is never null; ItemStrength calls StartsWith
				// on it without a check.
				if (value == null)
					value = string.Empty;

				if (value != m_lastCommand)
				{
					m_lastCommand = value;
					OnLastCommandChanged();
				}
			}
		}

		public event EventHandler LastCommandChanged;

		protected virtual void OnLastCommandChanged()
		{
			if (LastCommandChanged != null)
			{
				LastCommandChanged(this, EventArgs.Empty);
			}
		}

		public string Title
		{
			get
			{
				return m_title;
			}
			set
			{
				if (value == null)
					value = string.Empty;

				if (value != m_title)
				{
					m_title = value;
					OnTitleChanged();
				}
			}
		}

		public event EventHandler TitleChanged;

		protected virtual void OnTitleChanged()
		{
			if (TitleChanged != null)
			{
				TitleChanged(this, EventArgs.Empty);
			}
		}

		public abstract string Description
		{
			get;
		}

		public abstract string Name
		{
			get;
		}

		/// <summary>
		/// Missing elements leave the current values in place. Any exception while reading makes
		/// this return false instead of propagating it.
		/// </summary>
		public virtual bool Load(XmlNode parentNode)
		{
			try
			{
				XmlNode currentNode = parentNode.SelectSingleNode("LastLaunchCommand");
				if (currentNode != null)
				{
					LastCommand = currentNode.InnerText;
				}

				currentNode = parentNode.SelectSingleNode("Active");
				if (currentNode != null)
				{
					// XmlConvert accepts "true", "false", "1" and "0". Boolean.Parse is the
					// fallback and accepts "True" or "False" in any case. Text neither accepts
					// keeps the current value.
					try
					{
						Active = XmlConvert.ToBoolean(currentNode.InnerText);
					}
					catch
					{
						try
						{
							Active = Boolean.Parse(currentNode.InnerText);
						}
						catch
						{
							// Leave as default.
						}
					}
				}

				// A Name element is read only when there is no Title element; Title wins when both
				// exist.
				currentNode = parentNode.SelectSingleNode("Title");
				if (currentNode == null)
				{
					currentNode = parentNode.SelectSingleNode("Name");
					if (currentNode != null)
					{
						Title = currentNode.InnerText;
					}
				}
				else
				{
					Title = currentNode.InnerText;
				}
			}
			catch
			{
				return false;
			}

			return true;
		}

		public virtual void Save(XmlWriter writer)
		{
			// An empty LastCommand is not written; Load then leaves it at its empty default.
			if(!string.IsNullOrEmpty(LastCommand))
			{
				writer.WriteElementString("LastLaunchCommand", LastCommand);
			}

			writer.WriteElementString("Active", XmlConvert.ToString(Active));
			writer.WriteElementString("Title", Title);
		}

		/// <summary>
		/// Items start active, and Load keeps that unless an Active element parses.
		/// </summary>
		private bool m_active = true;
		private string m_lastCommand = string.Empty;
		private string m_title = string.Empty;
	}
}
