/*
 * Tests PasswordStore and PasswordItem against a fresh temporary file for each test: saving and
 * loading every field, the error messages Load gives, an older Name element read as Title, saving
 * to a caller's stream, and the scores UpdateStrengths produces. Most round trips go through
 * AssertFileHolds, which loads the file into a second store under "main" and compares it field by
 * field through Describe. WriteStore builds the file by hand with the same deflate and AES layers,
 * so Load can be fed content that Save would never write.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using AlneNex.Utils;
using Xunit;

namespace AlneNex.SlimPasswords.Tests
{
	/// <summary>
	/// Saving, loading and ranking through PasswordStore, each test on its own temporary file.
	/// </summary>
	public class PasswordStoreTests : IDisposable
	{
		public PasswordStoreTests()
		{
			// xUnit makes a new instance for every test, so each test gets its own unique file
			// name.
			m_file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".store");
		}

		public void Dispose()
		{
			// File.Delete does not throw for a missing file, so tests that never save still clean
			// up without error.
			File.Delete(m_file);
		}

		[Fact]
		public void SavedItemsLoadBackWithAllTheirFieldsAndDates()
		{
			PasswordStore store = new PasswordStore(m_file, "main");
			// LastCommand is part of Describe, so this checks that it survives a save and a load.
			AddItem(store, "Mail", "Gmail").LastCommand = "gm";
			AddItem(store, "Bank", "Savings").Active = false;
			store.Save(m_file, "main");

			// A read-only file loads; root may write to any file, but not to an immutable one.
			File.SetAttributes(m_file, FileAttributes.ReadOnly);
			Chattr("+i");
			try
			{
				// Loading a file that can't be written to shows that Load only needs read access.
				AssertFileHolds(store);
			}
			finally
			{
				// Clearing the flag in finally lets Dispose delete the file even when the
				// assertion fails.
				Chattr("-i");
			}
		}

		[Fact]
		public void LoadReportsEachBadFileAndKeepsTheItemsAlreadyLoaded()
		{
			PasswordStore store = new PasswordStore(m_file, "main");
			AddItem(store, "Mail", "Gmail");
			store.Save(m_file, "main");
			store.Load(m_file, "main");

			// The failed load must leave the single item loaded just before still in place.
			ApplicationException wrongPassword = Assert.Throws<ApplicationException>(delegate { store.Load(m_file, "wrong"); });
			Assert.Equal("Could not decrypt the password store file. The password is invalid.", wrongPassword.Message);
			Assert.Equal("Mail : Gmail", store.Passwords.Single().Name);

			ApplicationException missing = Assert.Throws<ApplicationException>(delegate { store.Load(m_file + ".missing", "main"); });
			Assert.Equal("The specified password store file does not exist.", missing.Message);

			// This content decrypts under the right password but is not XML, so the message has to
			// come from the parsing step.
			WriteStore("this is not a store");
			ApplicationException notXml = Assert.Throws<ApplicationException>(delegate { store.Load(m_file, "main"); });
			Assert.Contains("does not seem to be a valid", notXml.Message);
		}

		[Fact]
		public void AnItemWrittenWithNameLoadsThatNameAsItsTitle()
		{
			WriteStore("<PasswordStore><Items><Item><Name>Gmail</Name><Category>Mail</Category></Item></Items></PasswordStore>");

			PasswordStore store = new PasswordStore(m_file, "main");
			store.Load(m_file, "main");

			Assert.Equal("Gmail", store.Passwords.Single().Title);
		}

		[Fact]
		public void SaveToAStreamLeavesItOpenAndLoadsBack()
		{
			PasswordStore store = new PasswordStore(m_file, "main");
			AddItem(store, "Mail", "Gmail");

			using (MemoryStream output = new MemoryStream())
			{
				// A disposed MemoryStream reports CanWrite as false, so true here shows Save left
				// the stream open.
				store.Save(output, "main");
				Assert.True(output.CanWrite);
				File.WriteAllBytes(m_file, output.ToArray());
			}

			AssertFileHolds(store);
		}

		[Fact]
		public void UpdateStrengthsRanksByTheMatchRules()
		{
			PasswordStore store = new PasswordStore(m_file, "main");
			PasswordItem apart = AddItem(store, "Google", "Home");
			PasswordItem together = AddItem(store, "Gmail", "Work");
			// The inactive item is still ranked, but with a score of 0.
			AddItem(store, "Gmail", "Old").Active = false;

			// G scores 1 + 4 + 1 and the m beside it 1 + 4; the m of Home, apart, scores 1.
			store.UpdateStrengths("gm");
			Assert.Equal(new string[] { "11 Gmail : Work", "7 Google : Home", "0 Gmail : Old" }, Ranking(store));

			apart.LastCommand = "gm";
			store.UpdateStrengths("gm");
			// Matching the last command adds 8, lifting Google : Home from 7 to 15, above Gmail :
			// Work.
			Assert.Equal(new string[] { "15 Google : Home", "11 Gmail : Work", "0 Gmail : Old" }, Ranking(store));

			// With empty text every item comes back ordered by name, the inactive one included.
			store.UpdateStrengths("");
			Assert.Equal(new string[] { "Gmail : Old", "Gmail : Work", "Google : Home" }, store.Strengths.Select(delegate(ItemStrength s) { return s.Item.Name; }));

			store.DeletePasswordItem(together);
			Assert.DoesNotContain(together, store.Passwords);
			Assert.DoesNotContain(together, store.Strengths.Select(delegate(ItemStrength s) { return s.Item; }));
		}

		[Fact]
		public void ANewItemKeepsItsNameAsTitleAndTheTimeItWasMade()
		{
			DateTime before = DateTime.Now;
			PasswordStore store = new PasswordStore(m_file, "main");
			PasswordItem item = new PasswordItem(store, "Gmail");
			item.Category = "Mail";
			Assert.Equal("Mail : Gmail", item.Name);
			Assert.InRange(item.Created, before, DateTime.Now);

			bool titleChanged = false;
			item.TitleChanged += delegate { titleChanged = true; };
			item.Title = "Gmail";
			// Setting the same title again raises no event.
			Assert.False(titleChanged);
			item.Title = "Inbox";
			Assert.True(titleChanged);
			Assert.Equal("Mail : Inbox", item.Name);

			store.AddPasswordItem(item);
			store.Save(m_file, "main");
			store.Load(m_file, "main");

			PasswordItem loaded = store.Passwords.Single();
			Assert.Equal("Mail : Inbox", loaded.Name);
			// The file keeps dates to the second, so a loaded Created can fall up to a second
			// before the time taken before the item was made.
			Assert.InRange(loaded.Created, before.AddSeconds(-1), DateTime.Now);
		}

		private static PasswordItem AddItem(PasswordStore store, string category, string title)
		{
			// Every field is derived from the title, so two items differ in all of them and a
			// field saved into the wrong place shows up in Describe.
			PasswordItem item = new PasswordItem(store, title);
			item.Category = category;
			item.UserName = title + "-user";
			item.Email = title + "@example.com";
			item.Password = title + "-password";
			item.PreviousPassword = title + "-old";
			item.UrlAddress = "https://" + title + ".example.com";
			item.Notes = title + " notes";
			store.AddPasswordItem(item);
			return item;
		}

		/// <summary>
		/// The file loads back under "main" as the store's items with every field, dates to the
		/// second as the file keeps them.
		/// </summary>
		private void AssertFileHolds(PasswordStore store)
		{
			PasswordStore loaded = new PasswordStore(m_file, "main");
			loaded.Load(m_file, "main");
			Assert.Equal(Describe(store), Describe(loaded));
		}

		private static IEnumerable<string> Describe(PasswordStore store)
		{
			// Dates use the invariant format, and ToList fixes the sequence so Assert.Equal
			// compares it entry by entry.
			return store.Passwords.Select(delegate(PasswordItem item)
			{
				return string.Join("|", item.Category, item.Title, item.UserName, item.Email, item.Password, item.PreviousPassword,
					item.UrlAddress, item.Notes, item.Active, item.LastCommand,
					item.Created.ToString(DateTimeFormatInfo.InvariantInfo), item.LastModified.ToString(DateTimeFormatInfo.InvariantInfo));
			}).ToList();
		}

		/// <summary>
		/// Sets or clears the immutable flag on the store file; where chattr is refused, as it is
		/// to a user who is not root, the read-only attribute alone guards the file.
		/// </summary>
		private void Chattr(string flag)
		{
			using (Process chattr = Process.Start("chattr", new string[] { flag, m_file }))
			{
				// Waiting for chattr to finish makes sure the flag is set or cleared before the
				// next step.
				chattr.WaitForExit();
			}
		}

		private static IEnumerable<string> Ranking(PasswordStore store)
		{
			return store.Strengths.Select(delegate(ItemStrength s) { return s.Strength + " " + s.Item.Name; }).ToList();
		}

		/// <summary>
		/// Writes text the way Save writes a store: deflated, then encrypted under "main".
		/// </summary>
		private void WriteStore(string text)
		{
			// The using blocks dispose the innermost stream first, so the deflate stream flushes
			// its data into the AES stream before the final padded block is written.
			using (FileStream file = new FileStream(m_file, FileMode.Create))
			using (AesStream aes = new AesStream(file, "main", 256, true))
			using (DeflateStream deflate = new DeflateStream(aes, CompressionMode.Compress))
			{
				byte[] bytes = Encoding.UTF8.GetBytes(text);
				deflate.Write(bytes, 0, bytes.Length);
			}
		}

		private string m_file;
	}
}
