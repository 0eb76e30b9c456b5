// Stand-in for the outside MP3 header reader that AlbumReader uses: it gives the byte length of the
// file's first MPEG audio frame after any ID3v2 tag, read by NAudio's Mp3Frame.
using System.IO;
using NAudio.Wave;

namespace AlbumMaker
{
	public class MP3Header
	{
		public int intFrameLength;

		public bool ReadMP3Information(string strFileName)
		{
			using (FileStream fstmRead = new FileStream(strFileName, FileMode.Open, FileAccess.Read))
			{
				fstmRead.Position = ID3v2Length.getID3v2Length(fstmRead);
				Mp3Frame frame = Mp3Frame.LoadFromStream(fstmRead, false);
				if (frame == null) return false;
				intFrameLength = frame.FrameLength;
				return true;
			}
		}
	}
}
