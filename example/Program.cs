/*
 * Previews the album named by the first argument and prints each track's name and byte length;
 * when a second argument names a folder, a second pass unpacks the album into it.
 */
using System;
using AlbumMaker;

// Previews ALBUM and lists its tracks; given FOLDER, unpacks ALBUM into it.
class Program
{
	static void Main(string[] args)
	{
		AlbumReader reader = new AlbumReader();
		bool bAbort = false;
		// The preview pass writes nothing, and an empty result means no track table was found.
		string[] strTracks = reader.read_Album(args[0], null, true, ref bAbort, false, null, null, null, null);
		if (strTracks.Length == 0)
		{
			Console.WriteLine(args[0] + " is not an album");
			return;
		}
		for (int t = 0; t < strTracks.Length; t++)
			Console.WriteLine(strTracks[t] + "\t" + reader.adFileLength[t] + " bytes");
		if (args.Length > 1)
		{
			reader.read_Album(args[0], args[1], false, ref bAbort, false, null, null, null, null);
			Console.WriteLine(reader.bError ? "Bad track table: nothing unpacked" : "Unpacked into " + args[1]);
		}
	}
}
