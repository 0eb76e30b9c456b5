/*
 * Unpacks an album file into separate track files: the file holds some leading data, a fixed-width
 * track table and then the track bytes placed one after another. read_Album walks the layout names
 * in strFilters. Before each parse_Album attempt, update_Filter sets the shared fields
 * iID3Headtag, iBlank and iMajorVersion, which control how the leading data is skipped.
 * parse_Album then reads a 12-character track count and one 501-character entry per track. Unless
 * previewing, it copies each track's bytes in chunks into the destination folder. Results are left
 * in adFileLength, adFileStart, lTracksStart and bError, and every Windows Forms control passed in
 * may be null.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace AlbumMaker
{
	public class AlbumReader
	{
		/// <summary>
		/// Per-track lengths, scaled to four decimal places in the entry loop, and start values
		/// from the track table. Both are set to null at the start of every parse, so they stay
		/// null when the count can't be read.
		/// </summary>
		public double[] adFileLength, adFileStart;
		/// <summary>
		/// Chooses the step after the seek: 3 sizes the skip from MP3Header's frame length, 2 from
		/// the bitrate table. update_Filter sets it only for some layouts, so the others inherit
		/// the previous layout's value.
		/// </summary>
		private int iMajorVersion = 3;
		/// <summary>
		/// Set when the track count or any track entry can't be parsed; read_Album clears it before
		/// each attempt.
		/// </summary>
		public bool bError = false;
		public string strError = "";
		/// <summary>
		/// Sliding-window registers for the byte-pattern searches, where each read shifts the bytes
		/// down one slot; byte0 receives the bitrate byte in the version 2 path.
		/// </summary>
		private byte byte0, byte1, byte2, byte3, byte4, byte5, byte6;
		private char[] chrFileBuffer;
		/// <summary>
		/// Caption compared against btnunPack.Text; the source is not deleted while the button
		/// shows this text.
		/// </summary>
		private string strGo = "Go";
		/// <summary>
		/// Only its length is used here, as the bound of the bitrate lookup that compares against
		/// strReadbitrates.
		/// </summary>
		public string[] strbitrates = "96,112,128,160,192,224,256,320".Split(',');

        /// <summary>
        /// Width in bytes of the track-count field that follows the leading data.
        /// </summary>
        private const int iFileCount = 12;

        /// <summary>
        /// Fixed width in characters of each track-table entry, read in full whether or not the
        /// entry fills it.
        /// </summary>
        private const int iFileNameSpace = 501;

        /// <summary>
        /// Largest block read and written per step when extracting a track.
        /// </summary>
        private const int iByteChunk = 65335;

        /// <summary>
        /// Serves both as the number of bytes read before the ID3 length check and as the frame
        /// multiplier for the version 3 skip.
        /// </summary>
        private const int iBlankRepeat = 10;
		
        /// <summary>
        /// Parallel to strReadbitrates: the index of the matching bitrate string selects the skip
        /// length here.
        /// </summary>
        private int[] iBlankFileLengths = new int[8] { 5809, 6844, 7877, 10075, 12222, 14431, 16575, 20880 };

        /// <summary>
        /// Both the minimum ID3 length worth skipping and the cap, in bytes, on each pattern
        /// search.
        /// </summary>
        private const double dByteLimit = 1000;

		/// <summary>
		/// Decimal strings compared with the bitrate byte; for example, a byte of 144 matches index
		/// 2.
		/// </summary>
		private string[] strReadbitrates = "112,128,144,160,176,192,208,224".Split(',');

		private int iReadBitrate;
		
        /// <summary>
        /// Fixed header offsets assigned to iID3Headtag by update_Filter; parse_Album skips one
        /// byte fewer than the value.
        /// </summary>
        private const int iALBW1winamp = 1071;

        private const int iALBW2winamp = 1690;

        private const int iALBW = 1326;
		
        /// <summary>
        /// A value of 0 selects the seek path in parse_Album; any other value is a fixed offset,
        /// and value - 1 bytes are skipped.
        /// </summary>
        private int iID3Headtag;

        /// <summary>
        /// Selects the search on the seek path: 8358 and 9999 pick the two marker searches, and 0
        /// picks the default search. Every update_Filter call resets it.
        /// </summary>
        private int iBlank = 0;
		
        /// <summary>
        /// Order in which read_Album tries layouts; the first that yields a non-empty name array
        /// wins.
        /// </summary>
        private string[] strFilters = { "default", "MakeitOnev2", "MakeitOnev1", "ALBW2", "ALBW" , "winamp1" , "winamp2" };
		
        /// <summary>
        /// Stream position just after the track table, where the track bytes begin; -1 until a
        /// parse gets that far.
        /// </summary>
        public long lTracksStart = -1;

		#region AlbumReader
		public AlbumReader()
		{
		}
		#endregion
		
		
#region read_Album

		/// <summary>
		/// Tries each layout in strFilters order until one yields at least one track name; if all
		/// fail, returns an empty array and bError reflects only the last attempt.
		/// </summary>
		public string[] read_Album (string unsource_File, string undest_root , bool bPreview , ref bool bAbort , bool bDeleteAlbum , System.Windows.Forms.ProgressBar pbCopy , System.Windows.Forms.Button btnunPack , System.Windows.Forms.ListBox lstunSource, System.Windows.Forms.ProgressBar pbFile)
		{
			string[] strFiles = new string[0];	
			int iIndex = 0;
			// Each attempt clears bError and reconfigures the fields first, because parse_Album
			// reads them and update_Filter leaves some unchanged. Once the count parses, the
			// returned array has that length even if entries fail, so the search stops there.
			while (strFiles.Length==0)
			{
				bError = false;
				update_Filter(strFilters[iIndex]);
				strFiles = parse_Album(unsource_File, undest_root, bPreview, ref bAbort, bDeleteAlbum, pbCopy , btnunPack , lstunSource , pbFile);
				if (iIndex == strFilters.Length -1  || strFiles.Length > 0) break;
				iIndex ++;
			}
			return strFiles;
		}
		
		private string[] parse_Album (string unsource_File, string undest_root , bool bPreview , ref bool bAbort , bool bDeleteAlbum , System.Windows.Forms.ProgressBar pbCopy , System.Windows.Forms.Button btnunPack , System.Windows.Forms.ListBox lstunSource , System.Windows.Forms.ProgressBar pbFile)
		{
			#region Initial Setup
			byte[] bytBytes;
			// An iID3Headtag of 0 gives -1 here and selects the seek path; otherwise the offset
			// minus one is skipped at once (1326 skips 1325 bytes).
			int iDifference = iID3Headtag -1;
			String mediaFileName;
			string str7Bit = "";
			
			//reset by default
			adFileLength = null;
			adFileStart = null;
			lTracksStart = -1;
			
			FileStream fstmRead = new FileStream(unsource_File, FileMode.Open, FileAccess.Read);
			BinaryReader binReader = new BinaryReader(fstmRead);
			#endregion
			#region Read ID3 Header if none exists...
			if (iDifference == -1)
			{
				double dReadPosition = 0;
				
				//force to 10
				iDifference = iBlankRepeat;
				bytBytes = binReader.ReadBytes(iDifference);
				
				// getID3v2Length seeks to 0 and reads 10 bytes, which leaves the position at 10
				// again, so subtracting the 10 bytes already read gives the tag bytes still ahead.
				double id3LengthRead = ID3v2Length.getID3v2Length(fstmRead) - iDifference;

				FileInfo albumInfo = new FileInfo(unsource_File);
				double albumLength = albumInfo.Length;
				
				// Only a tag longer than dByteLimit and shorter than the file is skipped. With no
				// tag the length is 0 and the difference is -10, so nothing extra is read.
				if (id3LengthRead > dByteLimit  && id3LengthRead < albumLength)
				{
					try // to handle invalid casts
					{
						iDifference = Convert.ToInt32(id3LengthRead);
						bytBytes = binReader.ReadBytes(iDifference);
					}
					catch (System.OverflowException ex)
					{
						System.Windows.Forms.MessageBox.Show("OverFlow Error: "+id3LengthRead,"Overflow Error");
					}
				}

				
				//album declares different older format(s)and need to be assisted to find the right header
				
				#region Seek Mode
				//force seek mode when BLANKING for find ID3-heads
				
				dReadPosition = dByteLimit;//will cut off here for safety
				// Cleared for each attempt, because the fields keep the last window from the
				// previous parse.
				byte0 = 0;
				byte1 = 0;
				byte2 = 0;
				byte3 = 0;
				byte4 = 0;
				byte5 = 0;
				byte6 = 0;
				double count = 0;
				double length = binReader.BaseStream.Length;
				
				if (iBlank == 8358 || iBlank == 9999)
				{
					if (iBlank == 8358) // look for end of blank (redbook[CD media] specifies 2sec of silence)
					{
						// Shifts a five-byte window until it holds the sequence, or stops after
						// dByteLimit bytes or ten bytes before the end of the stream. Either way
						// the skip is then set to 8353, unless the version 3 step replaces it.
						while (byte1 != 0xFF || byte2 != 0xFB || byte3 != 0x90 || byte4 != 0x00 || byte5 != 0x00)
						{
							byte1 = byte2;
							byte2 = byte3;
							byte3 = byte4;
							byte4 = byte5;
							byte5 = binReader.ReadByte();
							count ++;
							if (count == dReadPosition || count == length-10)
							{
								break;
							}
						}
						//to try and get consistent header location after this seek mode
						iDifference = 8353;//(audio_sample_count/ max_output + 1) * lame min_buffer
					}
					else // look for header marker
					{
						// Searches at most 34 bytes for a four-byte marker. If it is found sooner,
						// the position returns to where the search began; otherwise the position
						// stays 34 bytes on. This layout skips no further bytes.
						int iMax = 34;
						long laPosition = binReader.BaseStream.Position;
						while (byte1 != 0x5B || byte2 != 0x5D || 
						       byte3 != 0x5B || byte4 != 0x5D)
						{
							byte1 = byte2;
							byte2 = byte3;
							byte3 = byte4;
							byte4 = binReader.ReadByte();
							count ++;
							str7Bit = byte1 + " " + byte2 + " " + byte3 + " " + byte4 + " " ;
							if (count == iMax)
							{
								break;
							}
						}
						if (count < iMax) binReader.BaseStream.Position = laPosition;
					}
				}
				else
				{
					// A value of -1 means no bitrate matched; the reset keeps a match from a
					// previous parse from being reused.
					iReadBitrate = -1;
					// Default search: a five-byte window for its marker, with the same dByteLimit
					// and end-of-stream stops.
					while (byte1 != 0x00 || byte2 != 0xFF || byte3 != 0x00 || byte4 != 0xFF || byte5 != 0xFF)
					{
						byte1 = byte2;
						byte2 = byte3;
						byte3 = byte4;
						byte4 = byte5;
						byte5 = binReader.ReadByte();
						str7Bit = byte1 + " " + byte2 + " " + byte3 + " " + byte4 + " " + byte5;
						count ++;
						if (count == dReadPosition || count == length-10)
						{
							break;
						}
					}
					
					
					if (iMajorVersion == 2) 
					{
						// The first byte after the marker is discarded and the second is the
						// bitrate byte. For example, 144 matches index 2, giving 7877 and a skip
						// of 7874; no match falls back to 12222, a skip of 12219.
						byte0 = binReader.ReadByte();
						byte0 = binReader.ReadByte();
						for (int iLocate = 0; iLocate < strbitrates.Length; iLocate ++)
						{
							if (strReadbitrates[iLocate] == byte0.ToString())
							{
								iReadBitrate = iLocate ;
							}
						}
						int iLength;
						if (iReadBitrate != -1)
						{
							iLength = iBlankFileLengths[iReadBitrate];
						} 
						else
						{
							iLength =12222;
						}
						iDifference = iLength - 3;
					}					
				}
				#endregion
				
				//Look to MP3 for header information
				MP3Header mp3 = new MP3Header();
				// Version 3 replaces any skip found above with ten frames minus one byte; for
				// example, a frame length of 417 gives 4169.
				if (iMajorVersion == 3)
				{
					mp3.ReadMP3Information(unsource_File);
					int iFLength = mp3.intFrameLength;
					iDifference = iBlankRepeat * iFLength - 1;
				}
				
				// reset stream position based on the amount of discovered difference....
				if (iBlank != 9999)
				{
					// Not done for layout 9999, whose search already left the stream at the count.
					bytBytes = binReader.ReadBytes(iDifference);
				}
			}
			// to skip over ID3v2 set in File..
			else
			{
				bytBytes = binReader.ReadBytes(iDifference);
			}
			#endregion
			
			#region Read File Count..
			// Each byte becomes one char; for example, a "3" padded with spaces trims to "3" and
			// parses to 3.
			iDifference = iFileCount;//bytes...
			bytBytes = binReader.ReadBytes(iDifference);
			str7Bit = "";
			for (var i = 0; i < bytBytes.Length; i++)
			     str7Bit += Convert.ToChar(bytBytes[i]);
			
			int iTrackCount = 0;
			string[] strTracks = new string[iTrackCount];
			//exit strategy....

			bool bFileCountError = false;
			try
			{
				str7Bit = str7Bit.Trim();
				bool bDigit = true;
				for (int i = 0 ; i < str7Bit.Length; i ++)
				{
					if (!Char.IsNumber(str7Bit , i)) bDigit = false;
				}
				// Accepts 1 to 5 characters that all pass Char.IsNumber; Int32.Parse can still
				// reject some of those, and the catch turns that into a count error.
				if (bDigit && str7Bit.Length !=0 && str7Bit.Length < 6)
				{
					iTrackCount = Int32.Parse(str7Bit);
				} else
				{
					bFileCountError = true;
				}
			}
			catch (System.Exception ex)
			{
				bFileCountError = true;
			}
			
			// On a count error the streams are closed and an empty array is returned, so
			// read_Album tries the next layout. iTrackCount is still 0 here, so bError is set.
			if (bFileCountError)
			{
				fstmRead.Close();
				binReader.Close();
				fstmRead = null;
				binReader = null;
				if (iTrackCount == 0) bError = true;
				return strTracks;
			}else
			{

				#endregion
				#region Read Track-file Information
				adFileLength = new double[iTrackCount];
				adFileStart = new double[iTrackCount];
				strTracks = new string[iTrackCount];
				for (int i = 0 ; i < strTracks.Length ; i ++)
				{
					
					// Each entry is read as 501 characters through the reader's encoding; the loop
					// below uses bytBytes only for its length.
					iDifference = iFileNameSpace;//maximum filename space
					bytBytes = new byte[iDifference];
					chrFileBuffer = binReader.ReadChars(iDifference);

					str7Bit = "";
                    for (var ii = 0; ii < bytBytes.Length; ii++)
                    {
                        str7Bit += chrFileBuffer[ii].ToString();
                    }
					char[] cReplace = new char[2];
					cReplace[0] = '[';
					cReplace[1] = ']';
					// Fields are separated by brackets: piece 0 is the length, piece 4 the start
					// and piece 8 the name. A name that contains brackets splits further, so
					// pieces from 9 on are rejoined; for example, pieces "a", "b", "c" become
					// "a[b]c".
					string[] data = str7Bit.Split(cReplace);
					if (data.Length > 9)
					{
						for (int ii = 9; ii < data.Length -1 ; ii ++)
						{
							data[8] += "["+data[ii]+"]";
						}
						data[8] += data[data.Length-1];
					}
					try
					{
						#region Now Try to Read
                        // The length is shifted four decimal places as text: "12.5" becomes
                        // "125000" and "300" becomes "3000000". With more than four places the
                        // point is only removed, so "1.23456" gives 123456.
                        string strLength = data[0];

                        //ensure four zeros will be added
                        int iDecimalPoint = strLength.LastIndexOf(".");
                        int iDecimalPlaces = 0;
                        string strDigits = strLength;
                        if (iDecimalPoint != -1)
                        {
                            iDecimalPlaces = strLength.Length - iDecimalPoint - 1;
                            strDigits = strLength.Remove(iDecimalPoint, 1);
                        }
                        if (iDecimalPlaces < 4)
                        {
                            int iNoOfZeros = 4 - iDecimalPlaces;
                            for (int iii = 0; iii < iNoOfZeros; iii++)
                            {
                                strDigits += "0";
                            }
                        }

                        adFileLength[i] = Convert.ToDouble(strDigits);
						// Parsed with the invariant culture, so a dot is the decimal separator
						// regardless of system settings.
						adFileStart[i] = double.Parse(data[4] , System.Globalization.CultureInfo.InvariantCulture);
						strTracks[i] = data[8].Trim();
						#endregion
					}
					catch (System.Exception ex)
					{
						// A bad entry (bad number or missing field) zeroes the count, so no track
						// is extracted, but the loop still reads the remaining entries.
						iTrackCount = 0;
						bError = true;
					}
				}
				#endregion
				#region Read Data Track Bytes
				// The first track's bytes begin after the last entry, and the tracks follow each
				// other in table order.
				lTracksStart = binReader.BaseStream.Position;
				bool bSkipped = false;
				// Preview stops after the table: names and lengths are returned and nothing is
				// written.
				if (!bPreview)
				{
					for (int t = 0; t < iTrackCount; t ++)
					{
						if (lstunSource != null) lstunSource.SelectedIndex = t;
					
						// Convert.ToInt32 rounds the scaled length. The result is both the byte
						// count copied for this track and the amount skipped when the name is
						// rejected.
						int iFileLength = Convert.ToInt32(adFileLength[t]);
						int iRemain = iFileLength;
	
						try
						{
							if (!System.IO.Directory.Exists(undest_root)) System.IO.Directory.CreateDirectory(undest_root);
						}
						catch (Exception ex)
						{
							MessageBox.Show("Unable to create path:\n"+undest_root+"\nplease enter a legal path that is not read-only and try again" , "Path Error",MessageBoxButtons.OK ,MessageBoxIcon.Error );
							fstmRead.Close();
							binReader.Close();
							return strTracks;
						}
						mediaFileName = undest_root+Path.DirectorySeparatorChar+strTracks[t];
						// A name that resolves outside the destination is retried with only its
						// file-name part. If that also falls outside, the track's bytes are seeked
						// over so the next track stays aligned, and bSkipped blocks deletion of
						// the source.
						if (!IsInsideFolder(undest_root, mediaFileName))
						{
							mediaFileName = undest_root+Path.DirectorySeparatorChar+Path.GetFileName(strTracks[t]);
							if (!IsInsideFolder(undest_root, mediaFileName))
							{
								binReader.BaseStream.Seek(iFileLength, SeekOrigin.Current);
								bSkipped = true;
								continue;
							}
						}
						// Checked before the output is created, so an abort between tracks leaves
						// no empty file.
						if (bAbort) break;
						FileStream fstWrite = new FileStream(mediaFileName, FileMode.Create, FileAccess.Write);
						BinaryWriter binWriter = new BinaryWriter(fstWrite);
						
						iDifference = iByteChunk;
						int written = 0;
						while ( iRemain != 0 )
						{
							// An abort in the middle of a track closes and deletes the partial
							// output before leaving the loop.
							if (bAbort)
							{
								binWriter.Close();
								fstWrite.Close();
								File.Delete(mediaFileName);
								break;
							}
							// The last chunk is trimmed to what remains; for example, 130670 bytes
							// copy as two 65335-byte chunks, shown as 50 and then 100 percent. A
							// length of 0 writes an empty file.
							if (iDifference > iRemain) iDifference = iRemain;
							bytBytes = binReader.ReadBytes(iDifference);
							try
							{
								binWriter.Write(bytBytes);
								written += iDifference;
								iRemain = iFileLength - written;
								double dividend = Convert.ToDouble(written);
								double divisor = Convert.ToDouble(iFileLength);
								double dDivided = dividend/divisor * 100;
								if (pbCopy != null) pbCopy.Value = Convert.ToInt32(dDivided);
								if (pbFile != null) pbFile.Value = Convert.ToInt32(dDivided);
								// DoEvents keeps the form repainting and handling input during
								// long copies.
								System.Windows.Forms.Application.DoEvents();
							}
							catch (System.IO.IOException ex)
							{
								// Setting bAbort makes the next pass of the loop delete the
								// partial file.
								MessageBox.Show("disk write error, check you have enough disk space and access to the specified disk","Disk Write Error",MessageBoxButtons.OK,MessageBoxIcon.Error);
								bAbort = true;
							}
						}
						
						binWriter.Close();
						fstWrite.Close();
						fstWrite = null;
						binWriter = null;
						
						if (pbCopy != null) pbCopy.Value = 0;
						if (pbFile != null) pbFile.Value = 0;
					}
				}
				fstmRead.Close();
				binReader.Close();
				fstmRead = null;
				binReader = null;
				if (btnunPack != null)
				{
					// Deletes the source only after a full extraction (no preview, bad entry, skipped
					// track or abort) and while the button caption is not "Go".
					if (bDeleteAlbum && !bPreview && !bError && !bSkipped && !bAbort && btnunPack.Text != strGo)
					{
						try
						{
							File.Delete(unsource_File);
						}
						catch (System.Exception ex)
						{
							MessageBox.Show("Unable to delete:\n"+unsource_File , "File Delete Error");
						}
						// Set after the delete attempt, whether or not the delete succeeded.
						bAbort = true;
					}
				}
				#endregion
				return strTracks;
			}
			
		}
		
		/// <summary>
		/// Both paths are made absolute, and the root gets a trailing separator so "C:\out" doesn't
		/// accept "C:\outer\x". The path must be longer than the root itself, and case is ignored.
		/// </summary>
		private static bool IsInsideFolder(string folder, string path)
		{
			string root = Path.GetFullPath(folder);
			if (!root.EndsWith(Path.DirectorySeparatorChar.ToString())) root += Path.DirectorySeparatorChar;
			string full = Path.GetFullPath(path);
			return full.Length > root.Length && full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
		}
		#endregion
		#region Change File Format
		/// <summary>
		/// Resets iBlank, then sets the fields for the named layout, with unknown names treated as
		/// "default". "MakeitOnev1", "ALBW", "ALBW2" and the last two names leave iMajorVersion
		/// unchanged, so in read_Album's order they run with the 2 set by "MakeitOnev2".
		/// </summary>
		private void update_Filter (string _strFilter)
		{
			iBlank = 0;
			
			#region cbo File Type Change
			switch(_strFilter)
			{
				case "default":
				{
					iID3Headtag = 0;
					iMajorVersion = 3;
				}break;
					
				case "MakeitOnev2":
				{
					iID3Headtag = 0;
					iMajorVersion = 2;
				}break;
				
				case "MakeitOnev1":
				{
						iID3Headtag = 0;
						iBlank = 8358;
				}break;
				case "ALBW":
				{
					iID3Headtag = iALBW;
				}break;
				case "ALBW2":
				{
					iID3Headtag = 0;
					iBlank = 9999;
				}break;
				case "winamp1":
                    {
                        iID3Headtag = iALBW1winamp;
                    }
                    break;
				case "winamp2":
                    {
                        iID3Headtag = iALBW2winamp;
                    }
                    break;
				default:
				{
					iID3Headtag = 0;
					iMajorVersion = 3;
				}break;
			}
			#endregion
		}
		#endregion
	}
}
