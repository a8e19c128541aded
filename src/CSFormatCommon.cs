/*
 * Decodes fixed-length byte fields into strings, either from a byte array or by reading straight
 * from a FileStream. The stream overload collects the requested bytes and passes them to the array
 * overload. That overload cuts the field at a stop byte and decodes it with a given or guessed
 * code page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using Android.Graphics;
using Android.Content;
using Android.Util;
using Android.Views;
using Android.Widget;
using System.Runtime.CompilerServices;

using Java.Text;
using IO = System.IO;


namespace Evtelio
{
	public class CSFormatCommon
	{
        /// <summary>
        /// Copies length bytes from offset and keeps only the bytes before the first stopCharacter.
        /// It decodes them with code page withEncoding unless detectEncoding picks another.
        /// Failures in GetEncoding or GetString return an empty string.
        /// </summary>
        public static String ReadString(Byte[] buff, int offset, int length, Boolean detectEncoding = false, int withEncoding = 20127, Byte stopCharacter = (Byte)0) {
			if (length == 0) {
				return "";
			}

            Byte[] result = new Byte[length];
            Array.Copy(buff, offset, result, 0, length);
            
            int actualLength = result.Length;
            
            for (int n = 0; n < result.Length; n++) {
                if (result[n] == stopCharacter) {
                    actualLength = n;
                    break;
                }
            }
			
			if (actualLength != result.Length) {
				Array.Resize(ref result, actualLength);
			}
			
			int encoding = withEncoding;
			
			// Bytes all at or below 126 keep withEncoding. A run of three bytes at or above 0xC0
			// picks 1251. Any other byte above 126 picks 1252. For C2 20 C5 D0, the space keeps
			// the run at 1, then C5 and D0 raise it to 3, so 1251 is chosen.
			if (detectEncoding) {
				Boolean alldos = true;
				int highByteRun = 0;
				foreach (Byte b in result) {
					if (b > 126) {
						alldos = false;
					}
					
					// Spaces neither extend nor reset the run. Any other byte below 0xC0 resets it
					// to zero.
					if (b >= 0xc0) {
						highByteRun++;
					} else if (b != 0x20) {
						highByteRun = 0;
					}
					
					if (highByteRun >= 3) {
						encoding = 1251;
						break;
					}
				}
				
				if (!alldos && encoding != 1251) {
					encoding = 1252;
				}
			}

			try {
				return Encoding.GetEncoding(encoding).GetString(result);
			} catch {
				return "";
			}
		}
        
        

        /// <summary>
        /// Consumes up to length bytes from the stream even when a stop byte ends the string early.
        /// A stream that ends sooner yields whatever was read, or an empty string if nothing was.
        /// </summary>
        public static String ReadString(FileStream stream, int length, Boolean detectEncoding = false, int withEncoding = 20127, Byte stopCharacter = (Byte)0) {
			if (length == 0) {
				return "";
			}
            
            int SEGMENT_SIZE = 1024;
            
            int bytesRead = 0;
            Byte[] bytes = new byte[SEGMENT_SIZE];
            List<Byte> buff = new List<Byte>();
            do {
                // Reads in chunks of at most 1024 bytes without overshooting: a length of 2500
                // reads 1024, 1024 and then 452.
                int segmentSize = bytesRead + SEGMENT_SIZE > length ? (length - bytesRead) : SEGMENT_SIZE;
                int segmentRead = stream.Read(bytes, 0, segmentSize);
                if (segmentRead <= 0) {
                    break;
                }
                buff.AddRange(bytes.Take(segmentRead).ToArray());
                
                bytesRead += segmentRead;
            } while (bytesRead < length);
            
            return CSFormatCommon.ReadString(buff.ToArray(), 0, buff.Count, detectEncoding, withEncoding, stopCharacter);
        }
	}
}
