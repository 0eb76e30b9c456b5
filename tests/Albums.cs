using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace AlbumMaker.Tests
{
	// Builds album files: a layout's head, the 12-byte track count, one 501-byte entry a track, the tracks.
	internal static class Albums
	{
		public static readonly byte[] Default = Head(4184, 0, 0xFF, 0, 0xFF, 0xFF);

		// A file of the given length that starts with an MPEG frame header, with the given bytes at 10.
		public static byte[] Head(int length, params byte[] at10)
		{
			byte[] head = new byte[length];
			new byte[] { 0xFF, 0xFB, 0x90, 0x00 }.CopyTo(head, 0);
			at10.CopyTo(head, 10);
			return head;
		}

		public static byte[] Track(int index, int length)
		{
			return Enumerable.Range(0, length).Select(i => (byte)('a' + (index + i) % 26)).ToArray();
		}

		public static string Write(string path, byte[] head, params string[] tracks)
		{
			int[] lengths = { 70001, 15, 20 };
			StringBuilder table = new StringBuilder(tracks.Length.ToString().PadRight(12));
			for (int t = 0, start = 0; t < tracks.Length; start += lengths[t++])
				table.Append((lengths[t] / 10000.0).ToString("0.0###", CultureInfo.InvariantCulture) + "[][]" + start + "[][]" + tracks[t]).Append(' ', 12 + 501 * (t + 1) - table.Length);
			using (FileStream stream = File.Create(path))
			{
				stream.Write(head, 0, head.Length);
				byte[] text = Encoding.ASCII.GetBytes(table.ToString());
				stream.Write(text, 0, text.Length);
				for (int t = 0; t < tracks.Length; t++) stream.Write(Track(t, lengths[t]), 0, lengths[t]);
			}
			return path;
		}
	}
}
