using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace AlbumMaker.Tests
{
	public class AlbumReaderTests : IDisposable
	{
		private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
		private readonly AlbumReader reader = new AlbumReader();

		public void Dispose()
		{
			Directory.Delete(dir, true);
		}

		private string[] Read(string album, bool bPreview, string folder = null, ListBox list = null, ProgressBar pbCopy = null, ProgressBar pbFile = null, Button button = null, bool bDelete = false, bool bAbort = false)
		{
			return reader.read_Album(album, folder, bPreview, ref bAbort, bDelete, pbCopy, button, list, pbFile);
		}

		[Fact]
		public void Preview_lists_the_tracks_and_writes_nothing()
		{
			string album = Albums.Write(Path.Combine(dir, "a.alb"), Albums.Default, "One.mp3", "Two [live].mp3", "Three.mp3");

			Assert.Equal(new[] { "One.mp3", "Two [live].mp3", "Three.mp3" }, Read(album, true, Path.Combine(dir, "out")));
			Assert.Equal(new double[] { 70001, 15, 20 }, reader.adFileLength);
			Assert.Equal(new double[] { 0, 70001, 70016 }, reader.adFileStart);
			Assert.Equal(4184 + 12 + 3 * 501, reader.lTracksStart);
			Assert.False(reader.bError);
			Assert.Equal(new[] { album }, Directory.GetFileSystemEntries(dir));
		}
	}
}
