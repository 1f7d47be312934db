/*
 * Runs a console password store: it reads the main password, builds the store for the file named
 * on the command line, and loads that file only when it exists, so a missing file starts an empty
 * store that save writes later. Each later input line is split at its first space into a command
 * and the trimmed rest. RunCommand dispatches on the command; find, open, edit and delete rank the
 * items through UpdateStrengths before reading Strengths. An ApplicationException or
 * ArgumentException is reported by its message: at start it ends the run with code 1, and inside
 * the loop it only skips that command.
 */
using System;
using System.IO;
using System.Linq;

namespace AlneNex.SlimPasswords
{
	/// <summary>
	/// The console start: opens the store named by the first argument under the main password read
	/// from the first line of input, then runs one command a line until quit or the end of input.
	/// </summary>
	internal static class Program
	{
		public static int Main(string[] args)
		{
			// Exactly one argument, the store file, is accepted; anything else prints usage and
			// exits with 1.
			if (args.Length != 1)
			{
				Console.WriteLine("Usage: SlimPasswords <store file>");
				return 1;
			}

			Console.Write("Main password: ");
			string password = Console.ReadLine();

			PasswordStore store;
			try
			{
				// The store keeps this file name and password, and save writes back to them later.
				store = new PasswordStore(args[0], password);
				if (File.Exists(args[0]))
				{
					store.Load(args[0], password);
				}
				else
				{
					Console.WriteLine("The file does not exist; a new store will be written on save.");
				}
			}
			catch (Exception ex) when (ex is ApplicationException || ex is ArgumentException)
			{
				Console.WriteLine(ex.Message);
				return 1;
			}

			string line;
			// The loop ends at end of input, where ReadLine returns null, or at a line that trims
			// to quit.
			while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
			{
				line = line.Trim();
				// Example: "open  mail box" has its first space at 4, so command is "open" and
				// text is " mail box" trimmed to "mail box".
				int space = line.IndexOf(' ');
				string command = space < 0 ? line : line.Substring(0, space);
				string text = space < 0 ? string.Empty : line.Substring(space + 1).Trim();

				try
				{
					RunCommand(store, command, text);
				}
				catch (Exception ex) when (ex is ApplicationException || ex is ArgumentException)
				{
					Console.WriteLine(ex.Message);
				}
			}

			return 0;
		}

		private static void RunCommand(PasswordStore store, string command, string text)
		{
			if (command == "find")
			{
				// With empty text every item's name is listed in Strengths order; with text only
				// items scoring above zero are printed, each as strength, tab, name.
				store.UpdateStrengths(text);
				foreach (ItemStrength itemStrength in store.Strengths)
				{
					if (text.Length == 0)
					{
						Console.WriteLine(itemStrength.Item.Name);
					}
					else if (itemStrength.Strength > 0)
					{
						Console.WriteLine(itemStrength.Strength + "\t" + itemStrength.Item.Name);
					}
				}
			}
			else if (command == "add")
			{
				// The item is added to the store only after every field has been answered.
				PasswordItem item = new PasswordItem(store);
				AskFields(item);
				store.AddPasswordItem(item);
			}
			else if (command == "save")
			{
				store.Save(store.FileName, store.MainPassword);
				Console.WriteLine("Saved " + store.FileName);
			}
			else if ((command == "open" || command == "edit" || command == "delete") && text.Length > 0)
			{
				// Open, edit and delete need text; without it they fall through to the help line.
				PasswordItem item = FindBest(store, text);
				if (item == null)
				{
					Console.WriteLine("No item matches " + text);
				}
				else if (command == "open")
				{
					PrintFields(item);
					// Storing the text as the item's last command raises its later score for that
					// text: in ProgramTests a find mail gives Home : Mailbox 20 before an open and
					// 36 after it.
					item.LastCommand = text;
				}
				else if (command == "edit")
				{
					AskFields(item);
				}
				else
				{
					store.DeletePasswordItem(item);
					Console.WriteLine("Deleted " + item.Name);
				}
			}
			else
			{
				Console.WriteLine("Commands: find [text], open <text>, add, edit <text>, delete <text>, save, quit");
			}
		}

		/// <summary>
		/// The strongest item for a non-empty text, or null when none scores above zero.
		/// </summary>
		private static PasswordItem FindBest(PasswordStore store, string text)
		{
			// Only the first entry is checked, so this relies on Strengths putting the highest
			// score first; a zero there means nothing matched.
			store.UpdateStrengths(text);
			ItemStrength best = store.Strengths.FirstOrDefault();
			if (best == null || best.Strength == 0)
			{
				return null;
			}

			return (PasswordItem)best.Item;
		}

		private static void PrintFields(PasswordItem item)
		{
			Console.WriteLine("Name: " + item.Name);
			Console.WriteLine("User name: " + item.UserName);
			Console.WriteLine("Email: " + item.Email);
			Console.WriteLine("Password: " + item.Password);
			Console.WriteLine("Previous password: " + item.PreviousPassword);
			Console.WriteLine("URL: " + item.UrlAddress);
			Console.WriteLine("Notes: " + item.Notes);
			Console.WriteLine("Active: " + item.Active);
			Console.WriteLine("Created: " + item.Created);
			Console.WriteLine("Last modified: " + item.LastModified);
		}

		/// <summary>
		/// Used by add and edit: an empty answer keeps the current value, and so does an answer
		/// to active that is not true or false.
		/// </summary>
		private static void AskFields(PasswordItem item)
		{
			// Each Ask reads one line, in this order, so scripted input needs nine answers per add
			// or edit.
			item.Category = Ask("Category", item.Category);
			item.Title = Ask("Title", item.Title);
			item.UserName = Ask("User name", item.UserName);
			item.Email = Ask("Email", item.Email);
			item.Password = Ask("Password", item.Password);
			item.PreviousPassword = Ask("Previous password", item.PreviousPassword);
			item.UrlAddress = Ask("URL", item.UrlAddress);
			item.Notes = Ask("Notes", item.Notes);

			bool active;
			// An empty answer returns the current value as True or False, which parses back
			// unchanged; bool.TryParse ignores case, so TRUE also works.
			if (bool.TryParse(Ask("Active (true or false)", item.Active.ToString()), out active))
			{
				item.Active = active;
			}
		}

		private static string Ask(string field, string current)
		{
			Console.Write(field + " [" + current + "]: ");
			string answer = Console.ReadLine();
			// A null answer at end of input also keeps the current value, so input that runs out
			// partway leaves the remaining fields unchanged.
			if (string.IsNullOrEmpty(answer))
			{
				return current;
			}

			return answer;
		}
	}
}
