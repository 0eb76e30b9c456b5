/*
 * Checks AlbumReader.read_Album against album files that Albums builds in a fresh temporary
 * folder, which Dispose removes again. Each test writes an album, runs a preview or an unpacking
 * pass, and then checks the returned names, the length, start and table-end fields, the written
 * tracks, the controls and whether the album was deleted.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace AlbumMaker.Tests
{
	public class AlbumReaderTests : IDisposable
	{
		/// <summary>
		/// xUnit creates a new instance for each test, so every test gets its own folder.
		/// </summary>
		private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
		private readonly AlbumReader reader = new AlbumReader();

		public void Dispose()
		{
			Directory.Delete(dir, true);
		}

		/// <summary>
		/// Maps named optional arguments onto read_Album's order; bAbort is a local copy, so any
		/// change the reader makes to it is lost.
		/// </summary>
		private string[] Read(string album, bool bPreview, string folder = null, ListBox list = null, ProgressBar pbCopy = null, ProgressBar pbFile = null, Button button = null, bool bDelete = false, bool bAbort = false)
		{
			return reader.read_Album(album, folder, bPreview, ref bAbort, bDelete, pbCopy, button, list, pbFile);
		}

		[Fact]
		public void Preview_lists_the_tracks_and_writes_nothing()
		{
			string album = Albums.Write(Path.Combine(dir, "a.alb"), Albums.Default, "One.mp3", "Two [live].mp3", "Three.mp3");

			Assert.Equal(new[] { "One.mp3", "Two [live].mp3", "Three.mp3" }, Read(album, true, Path.Combine(dir, "out")));
			// The lengths come from the fixed table in Albums.Write, and each start is the sum of
			// the lengths before it: 0, 70001, then 70001 + 15 = 70016.
			Assert.Equal(new double[] { 70001, 15, 20 }, reader.adFileLength);
			Assert.Equal(new double[] { 0, 70001, 70016 }, reader.adFileStart);
			// The tracks begin after the 4184-byte head, the 12-byte count and three 501-byte
			// entries, which adds up to 5699.
			Assert.Equal(4184 + 12 + 3 * 501, reader.lTracksStart);
			Assert.False(reader.bError);
			Assert.Equal(new[] { album }, Directory.GetFileSystemEntries(dir));
		}

		[Fact]
		public void Unpack_writes_each_track_inside_a_new_folder_and_reports()
		{
			// The third name climbs out of the folder, yet its track must land inside the folder
			// as Three.mp3.
			string album = Albums.Write(Path.Combine(dir, "a.alb"), Albums.Default, "One.mp3", "Two [live].mp3", "../Three.mp3");
			string folder = Path.Combine(dir, "new", "out");
			ListBox list = new ListBox();
			list.Items.AddRange(Read(album, true));
			ProgressBar pbCopy = new ProgressBar(), pbFile = new ProgressBar();

			Read(album, false, folder, list, pbCopy, pbFile);

			Assert.Equal(Albums.Track(0, 70001), File.ReadAllBytes(Path.Combine(folder, "One.mp3")));
			Assert.Equal(Albums.Track(1, 15), File.ReadAllBytes(Path.Combine(folder, "Two [live].mp3")));
			Assert.Equal(Albums.Track(2, 20), File.ReadAllBytes(Path.Combine(folder, "Three.mp3")));
			Assert.Equal(3, Directory.GetFiles(folder).Length);
			// After unpacking, the list selects the last track and both progress bars are back at
			// 0.
			Assert.Equal(2, list.SelectedIndex);
			Assert.Equal(0, pbCopy.Value);
			Assert.Equal(0, pbFile.Value);
		}

		[Fact]
		public void Unpack_deletes_the_album_only_when_the_button_is_not_Go()
		{
			string album = Albums.Write(Path.Combine(dir, "a.alb"), Albums.Default, "One.mp3");
			string folder = Path.Combine(dir, "out");
			Button button = new Button { Text = "Go" };
			bool bAbort = false;

			// With the button reading Go, the album survives and bAbort stays false.
			reader.read_Album(album, folder, false, ref bAbort, true, null, button, null, null);
			Assert.True(File.Exists(album));
			Assert.False(bAbort);

			button.Text = "Stop";
			reader.read_Album(album, folder, true, ref bAbort, true, null, button, null, null);
			Assert.True(File.Exists(album));
			string skipped = Albums.Write(Path.Combine(dir, "b.alb"), Albums.Default, "One.mp3", "..");
			reader.read_Album(skipped, folder, false, ref bAbort, true, null, button, null, null);
			Assert.True(File.Exists(skipped));

			// Only an unpacking pass with a button other than Go deletes the album, and that pass
			// also sets bAbort.
			reader.read_Album(album, folder, false, ref bAbort, true, null, button, null, null);
			Assert.False(File.Exists(album));
			Assert.True(bAbort);
		}

		[Fact]
		public void Unpack_after_abort_leaves_no_track()
		{
			string album = Albums.Write(Path.Combine(dir, "a.alb"), Albums.Default, "One.mp3", "Two.mp3");
			string folder = Path.Combine(dir, "out");

			// The folder is still created, since GetFiles would throw otherwise, but no track is
			// written.
			Read(album, false, folder, bAbort: true);

			Assert.Empty(Directory.GetFiles(folder));
		}

		[Fact]
		public void Each_layout_is_found_in_turn()
		{
			byte[][] heads =
			{
				Albums.Default,
				Albums.Head(6858, 0, 0xFF, 0, 0xFF, 0xFF, 0, 128),
				Albums.Head(8368, 0xFF, 0xFB, 0x90, 0, 0),
				Albums.Head(10),
				Albums.Head(1325),
				Albums.Head(1070),
				Albums.Head(1689),
			};
			foreach (byte[] head in heads)
			{
				// Each head is a separate layout; its length plus 12 + 2 * 501 gives the table
				// end, for example 6858 + 1014 = 7872.
				string album = Albums.Write(Path.Combine(dir, head.Length + ".alb"), head, "One.mp3", "Two.mp3");
				Assert.Equal(new[] { "One.mp3", "Two.mp3" }, Read(album, true));
				Assert.Equal(head.Length + 12 + 2 * 501, reader.lTracksStart);
			}
		}

		[Fact]
		public void Errors_plain_mp3_bad_entry_and_ID3v2_tag()
		{
			string mp3 = Path.Combine(dir, "plain.mp3");
			// Twenty 417-byte frame headers with no track table must make reading fail.
			byte[] frames = new byte[417 * 20];
			for (int f = 0; f < 20; f++) Albums.Head(10).CopyTo(frames, 417 * f);
			File.WriteAllBytes(mp3, frames);
			Assert.Empty(Read(mp3, true));
			Assert.True(reader.bError);

			string album = Albums.Write(Path.Combine(dir, "bad.alb"), Albums.Default, "One.mp3", "Two.mp3", "Three.mp3");
			using (FileStream stream = File.OpenWrite(album))
			{
				// Damages the first byte of the second entry and the eighteenth byte of the third
				// entry.
				stream.Position = 4184 + 12 + 501;
				stream.WriteByte((byte)'x');
				stream.Position = 4184 + 12 + 2 * 501 + 17;
				stream.WriteByte((byte)'x');
			}
			string folder = Path.Combine(dir, "out");
			// Both names after the first come back null; with bError set, the album is kept and
			// the folder is never made, despite Stop and bDelete.
			Assert.Equal(new[] { "One.mp3", null, null }, Read(album, false, folder, button: new Button { Text = "Stop" }, bDelete: true));
			Assert.True(reader.bError);
			Assert.True(File.Exists(album));
			Assert.Equal(4184 + 12 + 3 * 501, reader.lTracksStart);
			Assert.False(Directory.Exists(folder));

			byte[] tag = new byte[2010];
			// The syncsafe size 15 * 128 + 80 = 2000, plus the 10-byte header, gives the 2010-byte
			// tag that the reader must skip.
			new byte[] { (byte)'I', (byte)'D', (byte)'3', 3, 0, 0, 0, 0, 2000 / 128, 2000 % 128 }.CopyTo(tag, 0);
			string tagged = Albums.Write(Path.Combine(dir, "tagged.alb"), tag.Concat(Albums.Default).ToArray(), "One.mp3");
			Assert.Equal(new[] { "One.mp3" }, Read(tagged, true));
			Assert.Equal(2010 + 4184 + 12 + 501, reader.lTracksStart);
		}
	}
}
