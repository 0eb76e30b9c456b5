/*
 * Returns the size of a leading ID3v2 tag, including its 10-byte header, or 0 when the file
 * doesn't start with "ID3".
 */
using System.IO;
using System.Text;
namespace AlbumMaker
{
	public class ID3v2Length
	{
		public static int getID3v2Length(System.IO.FileStream pFileStream)
		{
			System.Text.Encoding _Encoding = new System.Text.ASCIIEncoding();
			int iResult = 0;			
			pFileStream.Seek(0, SeekOrigin.Begin);	
			byte[] _ID3Array = new byte[10];
			pFileStream.Read(_ID3Array, 0, 10);			
			string _ID3String = _Encoding.GetString(_ID3Array);			
			if(_ID3String.Substring(0,3)=="ID3")
			{
				//byte length calculation for ID3v2 TAG is syncsafe
				int iID3Length = _ID3Array[6] * 128 * 128 * 128;
				iID3Length += _ID3Array[7] * 128 * 128;
				iID3Length += _ID3Array[8] * 128;
				iID3Length += _ID3Array[9];
				// Each size byte carries 7 bits, so bytes 0, 0, 2, 1 give 2*128 + 1 = 257, plus
				// the 10-byte header for 267.
				iResult = iID3Length + 10;
			}
			return iResult;
		}
	}
}
