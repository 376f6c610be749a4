using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace DiffCore {
	/// <summary>
	/// Helper methods for the many text encodings supported by the ecosystem.
	/// </summary>
	public static class EncodingsUtils {
		/// <summary>
		/// BOM state.
		/// </summary>
		public enum HasBom {
			/// <summary>
			/// The BOM is present in the file.
			/// </summary>
			BomPresent,

			/// <summary>
			/// The BOM is absent in the file.
			/// </summary>
			BomMissing,

			/// <summary>
			/// This encoding does not support a BOM, or no encoding specified to check with,
			/// or a file path that points to an invalid or non-existent file was given.
			/// </summary>
			NotApplicable // Not applicable
		};

		/// <summary>
		/// A was to quickly refer to selectable encodings that differ only in the BOM state.
		/// </summary>
		public enum SelectableEncodings {
			/// <summary>
			/// Attempt to detect the most appropriate encoding.
			/// </summary>
			AutoDetect = -1,

			/// <summary>
			/// The system's default ANSI encoding.
			/// </summary>
			SystemDefaultANSI = -2,

			/// <summary>
			/// The Unicode UTF-8 encoding; emits a byte order mark.
			/// </summary>
			UTF8 = -3,

			/// <summary>
			/// The Unicode UTF-8 encoding; does NOT emits a byte order mark.
			/// </summary>
			UTF8NoBom = -4,

			/// <summary>
			/// The Unicode UTF-16 encoding, big endian byte order; emits a byte order mark.
			/// </summary>
			UTF16BE = -5,

			/// <summary>
			/// The Unicode UTF-16 encoding, big endian byte order; does NOT emit a byte order mark.
			/// </summary>
			UTF16BENoBom = -6,

			/// <summary>
			/// The Unicode UTF-16 encoding, little endian byte order; emits a byte order mark.
			/// </summary>
			UTF16LE = -7,

			/// <summary>
			/// The Unicode UTF-16 encoding, little endian byte order; does NOT emit a byte order mark.
			/// </summary>
			UTF16LENoBom = -8,

			/// <summary>
			/// The Unicode UTF-32 encoding, big endian byte order; emits a byte order mark.
			/// </summary>
			UTF32BE = -9,

			/// <summary>
			/// The Unicode UTF-32 encoding, big endian byte order; does NOT emit a byte order mark.
			/// </summary>
			UTF32BENoBom = -10,

			/// <summary>
			/// The Unicode UTF-32 encoding, little endian byte order; emits a byte order mark.
			/// </summary>
			UTF32LE = -11,

			/// <summary>
			/// The Unicode UTF-32 encoding, little endian byte order; does NOT emit a byte order mark.
			/// </summary>
			UTF32LENoBom = -12
		}

		/// <summary>
		/// Checks whether the given encoding supports a byte order mark.
		/// </summary>
		/// <param name="selectedEncoding">The encoding to check.</param>
		/// <returns>True if the encoding has a BOM, false otherwise.</returns>
		public static bool EncodingSupportsBom(Encoding selectedEncoding) {
			// Compared by code page rather than by reference, so any instance of these encodings
			// matches, whatever preamble it was built to emit. A null encoding gives false.
			return selectedEncoding != null // There is an encoding specified
					&& (selectedEncoding.CodePage == Encoding.Unicode.CodePage // UTF-16 LE
						|| selectedEncoding.CodePage == Encoding.BigEndianUnicode.CodePage // UTF-16 BE
						|| selectedEncoding.CodePage == Encoding.UTF8.CodePage // UTF-8
						|| selectedEncoding.CodePage == Encoding.UTF7.CodePage // UTF-7
						|| selectedEncoding.CodePage == Encoding.UTF32.CodePage // UTF-32 LE
						|| selectedEncoding.CodePage == 12001); // UTF-32 BE
		}

		/// <summary>
		/// Checks whether the file has a byte order mark, if the file exists and the encoding is specified and supports the BOM.
		/// </summary>
		/// <param name="filePath">The path of the file to evaluate.</param>
		/// <param name="selectedEncoding">The encoding to search for a BOM in.</param>
		/// <returns>The BOM state of the file.</returns>
		public static HasBom CheckBom(string filePath, Encoding selectedEncoding) {
			if (EncodingSupportsBom(selectedEncoding)) {
				try {
					if (!String.IsNullOrWhiteSpace(filePath)) {
						// FileShare.ReadWrite lets the file be opened while another process still
						// has it open for writing.
						using (FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
							byte[] data = new byte[4]; // The absolute maximum BOM size is 4 bytes
							int bytesRead = fileStream.Read(data, 0, 4);

							// Any recognised BOM counts, even one belonging to a different
							// encoding than selectedEncoding.
							if (DetectEncodingFromBom(data, bytesRead) != null) { // BOM detected
								return HasBom.BomPresent;
							}
							// Else no BOM
							return HasBom.BomMissing;
						}
					}
				} catch (Exception) {
					// nop
				}
			}

			// Also the result for a blank path or any exception, such as a missing file or denied
			// access.
			return HasBom.NotApplicable;
		}

		/// <summary>
		/// Attempts to detect a file encoding from the BOM or other clues, falling back on <see cref="Encoding.Default"/>.
		/// </summary>
		/// <param name="filePath">The path of the file to evaluate.</param>
		/// <returns>The detected encoding if any, <see cref="Encoding.Default"/> if not entirely successful, or null when this file path refers to an empty stream.</returns>
		public static Encoding DetectEncoding(string filePath) {
			// Known limitations:
			// Can't distinguish between UTF-32 LE and UTF-16 LE where there is no BOM: both have the pattern xx 00 00 00
			// Can't distinguish between UTF-7 and UTF-8 where there is no BOM: both will contain only US-ASCII characters
			// If in a specific subset of encodings (for example West European) then binary data can be mapped to valid characters

			// Alternative code to detect encoding when there is no BOM
			// There are more advanced methods, which can tell for example UTF-8 from ASCII, but this should be fine for our current requirements here.
			// While requiring the BOM is safest, there is risk of false-detection in some circuumstance, such as if everything is actually US-ASCII.

			Encoding fileEncoding = null;
			bool sawBom = false;

			try {
				if (!String.IsNullOrWhiteSpace(filePath)) {
					using (FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
						// Only the first 512 bytes, or fewer for a shorter file, are examined by
						// every heuristic below; bytesRead bounds each of them.
						byte[] data = new byte[512]; // 4 would be sufficient for a BOM; increased to read a bit of actual data.
						int bytesRead = fileStream.Read(data, 0, 512);

						// Order matters: BOM first, then an XML declaration, then UTF-8, then
						// UTF-16. The UTF-8 check rejects zero bytes, so UTF-16 text that is
						// mostly ASCII reaches the UTF-16 check.
						fileEncoding = DetectEncodingFromBom(data, bytesRead);

						if (fileEncoding != null) {
							sawBom = true;
						} else {
							// Something like: <?xml version="1.0" encoding="utf-16"?>
							fileEncoding = GetEncodingFromXmlTag(data, bytesRead);
							if (fileEncoding == null) {
								if (DetectIfEncodingIsUtf8(data, bytesRead)) {
									fileEncoding = Encoding.UTF8;
								} else if (fileEncoding == null) {
									fileEncoding = DetectIfEncodingIsUtf16(data, bytesRead);
								}
							}
						}
					}
				}
			} catch {
				// Do nothing
			}

			// Could not determine encoding, or the SelectedEncoding turned out to select a different variant than is appropriate.
			if (fileEncoding == null) {
				// Also reached for a blank path, a missing, empty or unreadable file, and any
				// exception while reading, so this method never returns null.
				fileEncoding = Encoding.Default; // Default is just the app domain system default encoding, so we're good at this point
			}

			// Check all encodings. It is not valid to perform a reference check, because they do not use the Singleton pattern, so Encoding.Unicode does not refer to the very same object as Encoding.Unicode on another application domain.
			if (fileEncoding.CodePage == Encoding.Unicode.CodePage) {
				// Fresh instances are built so the preamble they emit matches the file: sawBom is
				// false whenever the encoding was found without a BOM, and writing back with the
				// result keeps the file's BOM state. UTF-7 and other code pages are returned as
				// found.
				return new UnicodeEncoding(false, sawBom);
			} else if (fileEncoding.CodePage == Encoding.BigEndianUnicode.CodePage) {
				return new UnicodeEncoding(true, sawBom);
			} else if (fileEncoding.CodePage == Encoding.UTF8.CodePage) {
				return new UTF8Encoding(sawBom);
			} else if (fileEncoding.CodePage == Encoding.UTF32.CodePage) {
				return new UTF32Encoding(false, sawBom);
			} else if (fileEncoding.CodePage == 12001) { // BigEndianUTF32
				return new UTF32Encoding(true, sawBom);
			} else {
				return fileEncoding; // Other, which has already been derived
			}
		}

		/// <summary>
		/// Attempts to detect a file encoding from the BOM.
		/// </summary>
		/// <param name="data">
		/// The first bytes of the file to evaluate.
		/// Pass at least 4 bytes in, since the maximum BOM size is 4 bytes.
		/// Passing more bytes can help to derive the encoding.
		/// </param>
		/// <param name="dataLength">
		/// The number of bytes from the start of the <paramref name="data"/> given that are to be evaluated.
		/// Can be smaller than the array size.
		/// </param>
		/// <returns>The detected encoding.</returns>
		public static Encoding DetectEncodingFromBom(byte[] data, int dataLength) {
			// Note that "Unicode" refers to Microsoft's UTF-16, which by default uses the little endian byte order. There is also "BigEndianUnicode" which uses the big endian byte order.

			// BOM patterns: https://en.wikipedia.org/wiki/Byte_order_mark

			// EF BB BF: UTF-8
			// FF FE: UTF-16, little endian
			// FE FF: UTF-16, big endian
			// FF FE 00 00: UTF-32, little endian
			// 00 00 FE FF: UTF-32, big-endian

			// Anything starting with FF FE 00 00 would also match the FF FE check, so that check excludes it.
			if (dataLength >= 2) {
				if (data[0] == 0xff && data[1] == 0xfe) { // Indicates a little endian (Microsoft stuff) UTF-16 BOM, but may also be the start of a little endian UTF-32 BOM
					// With fewer than 4 bytes, FF FE is taken as UTF-16 LE because the UTF-32 LE
					// form cannot be confirmed.
					if (dataLength < 4 || (data[2] != 0x00 || data[3] != 0x00)) { // Need to check that we didn't have the UTF-32 BOM, which would give a false result here.
						return Encoding.Unicode;
					}
				}

				if (data[0] == 0xfe && data[1] == 0xff) { // Big endian UTF-16 BOM
					return Encoding.BigEndianUnicode;
				}

				if (dataLength >= 3) {
					if (data[0] == 0xef && data[1] == 0xbb && data[2] == 0xbf) { // BOM indicates UTF-8
						return Encoding.UTF8;
					}

					// Only three bytes are compared, so any file starting with these three bytes
					// is treated as UTF-7 with a BOM.
					if (data[0] == 0x2b && data[1] == 0x2f && data[2] == 0x76) { // BOM indicates UTF-7
						return Encoding.UTF7;
					}

					if (dataLength >= 4) {
						if (data[0] == 0xff && data[1] == 0xfe && data[2] == 0x00 && data[3] == 0x00) { // BOM indicates UTF-32 LE
							return Encoding.UTF32;
						}

						if (data[0] == 0x00 && data[1] == 0x00 && data[2] == 0xfe && data[3] == 0xff) { // BOM indicates UTF-32 BE
							return new UTF32Encoding(true, true);
						}
					}
				}
			}

			// Also returned when dataLength is below 2. The data array must hold at least
			// dataLength bytes or the indexing throws.
			return null;
		}

		/// <summary>
		/// Detects whether the given buffer's contents can be valid UTF-8.
		/// </summary>
		/// <param name="data">The array containing the data.</param>
		/// <param name="dataLength">The portion from the start of <paramref name="data"/> that is worth performing the inspection on.</param>
		/// <returns>True if the encoding is valid UTF-8; false if it was not determined to be that way.</returns>
		public static bool DetectIfEncodingIsUtf8(byte[] data, int dataLength) {
			// This is taken from http://stackoverflow.com/a/6531694/1203455 and a slight tweak for better analysis.

			bool textAnalysisValidUtf8 = true;
			int cPos = 0;
			int cFollow = 0;

			while (cPos < dataLength) {
				byte data1 = data[cPos++];
				// A zero byte rejects the buffer, which keeps UTF-16 and UTF-32 text, full of zero
				// bytes, from passing as UTF-8.
				if (data1 == 0) {
					return false;
				}

				if (data1 <= 0x7F) {
					cFollow = 0;
				} else if (data1 >= 0xC2 && data1 <= 0xDF) {
					cFollow = 1;
				} else if (data1 >= 0xE0 && data1 <= 0xEF) {
					cFollow = 2;
				} else if (data1 >= 0xF0 && data1 <= 0xF4) {
					cFollow = 3;
				} else {
					return false; // Invalid UTF-8
				}

				// Stops at dataLength, so a sequence cut off by the end of the sample is accepted.
				while (cFollow > 0 && cPos < dataLength) {
					textAnalysisValidUtf8 = false; // A multi-byte sequence was seen
					data1 = data[cPos++];

					if (data1 == 0) {
						return false;
					}

					if (data1 < 0x80 || data1 > 0xBF) {
						return false;
					}
					cFollow--;
				}
			}

			// True only when at least one multi-byte sequence was seen and every sequence was well
			// formed. Pure ASCII gives false, so it falls through to the UTF-16 checks and then to
			// Encoding.Default.
			return !textAnalysisValidUtf8;
		}

		/// <summary>
		/// Detects whether the given buffer's contents can be valid UTF-16.
		/// </summary>
		/// <param name="data">The array containing the data.</param>
		/// <param name="dataLength">The portion from the start of <paramref name="data"/> that is worth performing the inspection on.</param>
		/// <returns>
		/// Non null when the buffer contents are valid UTF-16.
		/// The detected endianness. May be omitted in the newline mode and default to little endian in the ASCII mode.
		/// </returns>
		public static Encoding DetectIfEncodingIsUtf16(byte[] data, int dataLength) {
			// The newline check runs first because a few line breaks are enough for it; the
			// zero-ratio check is the fallback.
			Encoding answer = CheckUTF16NewlineChars(data, dataLength);
			if (answer == null) {
				answer = CheckUTF16ASCII(data, dataLength);
			}

			return answer;
		}

		private static Encoding CheckUTF16NewlineChars(byte[] data, int dataLength) {
			// This code is fairly successful in detecting UTF-16 files that consist of only standard non-unicode ANSI code characters.
			// Random UTF-16 data will not typically have so many x00 followed by 0a or 0d or the reverse, so this allows for detection really fast when there is only few to no Unicode characters used.
			// It can however miss UTF-16 encodes on purpose if there are typically few characters per line or a lot of tab characters, or if it's really just a small amount of test amidst a lot of Unicode gibberish.

			// Do not allow X-x-x-x-x since need chars to go side by side here.
			if (dataLength < 2) {
				return null;
			}

			// Consider only evenly sized data.
			--dataLength;

			int evenCountZero = 0;
			int oddCountZero = 0;
			// dataLength was reduced by one so p + 1 stays in range and an odd final byte is
			// ignored. Example: 7 bytes give pairs starting at 0, 2 and 4.
			for (int p = 0; p < dataLength;) {
				byte even = data[p++];
				byte odd = data[p++];

				if (even == 0x00) {
					if (odd == 0x0a || odd == 0x0d) {
						++oddCountZero;
					}
				} else if (odd == 0x00) {
					if (even == 0x0a || even == 0x0d) {
						++evenCountZero;
					}
				}

				// Line-break pairs on both parities are contradictory, so the search stops at
				// once.
				if ((evenCountZero > 0) && (oddCountZero > 0)) {
					return null; // Not definitively a match: we saw zeroes at both even and odd positions
				}
			}

			// A line break in the even byte with a zero after it means the low byte comes first,
			// which is little endian.
			if (evenCountZero > 0) {
				return Encoding.Unicode; // UTF-16 (Little Endian) data
			}

			if (oddCountZero > 0) {
				return Encoding.BigEndianUnicode; // UTF-16 (Big Endian) data
			}

			return null; // Was not conclusive
		}

		private static Encoding CheckUTF16ASCII(byte[] data, int dataLength) {
			// Warning: This can give false positives, such as if someone has a bunch of actual Unicode data and we think it's all ASCII.
			// Can also give unwanted positives when there is null detection and the data had an unexpected odd length.

			// This method checks if we have a certain amount of null values (x00) in the even positions only, or in the odd positions only.

			int evenZeroCount = 0;
			int oddZeroCount = 0;
			for (int i = 0; i < dataLength; i += 2) {
				if (data[i] == 0x00) {
					++evenZeroCount;
				}
			}
			for (int i = 1; i < dataLength; i += 2) {
				if (data[i] == 0x00) {
					++oddZeroCount;
				}
			}

			// Each parity holds about half the bytes, hence the factor 2. Example: 100 bytes with
			// 45 zeros at odd positions and none at even give 0.9 and 0.0, so little endian. With
			// dataLength 0 both ratios are NaN, every comparison fails, and the result is null.
			double evenZeroRatio = (double)evenZeroCount * 2 / dataLength;
			double oddZeroRatio = (double)oddZeroCount * 2 / dataLength;

			// If one set had < 10% zeroes and the other had > 70% zeroes, then the code assumes the formatting is UTF-16 for ASCII data (typical).
			if (evenZeroRatio < 0.1 && oddZeroRatio > 0.7) {
				return Encoding.Unicode; // UTF-16LE/BE-like data
			}

			if (oddZeroRatio < 0.1 && evenZeroRatio > 0.7) {
				return Encoding.BigEndianUnicode; // UTF-16LE/BE-like data
			}

			return null; // Might be UTF-16 or might be some other encoding
		}

		/// <summary>
		/// Detects an encoding that ought to be used from a &lt;?xml tag.
		/// </summary>
		/// <param name="data">The data to search.</param>
		/// <param name="dataLength">The amount of the data to search in.</param>
		/// <returns>The detected encoding, or null if none was found.</returns>
		public static Encoding GetEncodingFromXmlTag(byte[] data, int dataLength) {
			string xmlTag = Encoding.Default.GetString(data, 0, dataLength);

			if (!String.IsNullOrWhiteSpace(xmlTag)) {
				if (xmlTag.StartsWith("<?xml")) {
					int newLine = xmlTag.IndexOf('\n');
					if (newLine != -1) {
						xmlTag = xmlTag.Remove(newLine);
					}

					// Spaces are removed so encoding = "utf-8" also matches; only the first line
					// is searched and only double quotes are recognised.
					xmlTag = xmlTag.Replace(" ", String.Empty);

					int encodingIndex = xmlTag.IndexOf("encoding=\"");
					if (encodingIndex != -1) {
						// 10 is the length of encoding=" so the remainder starts at the name.
						// Example: encoding="utf-8"?> leaves utf-8"?>, which is cut at the quote
						// to utf-8.
						xmlTag = xmlTag.Remove(0, encodingIndex + 10);
						int quote = xmlTag.IndexOf('"');
						if (quote != -1) {
							xmlTag = xmlTag.Remove(quote);
							// An unknown name gives null, so detection moves on to the UTF-8 and
							// UTF-16 checks.
							return GetEncoding(xmlTag);
						}
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Keyed by both Name and DisplayName, ignoring case; a later entry with the same key
		/// replaces an earlier one. Both tables stay empty until RegisterAllEncodings runs.
		/// </summary>
		private static readonly Dictionary<string, EncodingInfo> s_encodingsByName = new Dictionary<string, EncodingInfo>(StringComparer.OrdinalIgnoreCase);
		private static readonly Dictionary<int, Encoding> s_encodingsByCodePage = new Dictionary<int, Encoding>();
		private static readonly ReaderWriterLockSlim s_encodingsDictionariesLock = new ReaderWriterLockSlim();

		private static void RegisterAllEncodings() {
			s_encodingsDictionariesLock.EnterWriteLock();
			try {
				// Rechecked under the write lock so callers that all passed the unlocked check in
				// GetAllEncodings build the tables only once.
				if (s_allEncodings != null) {
					return;
				}

				long t = Stopwatch.GetTimestamp();

				List<EncodingInfo> encodingsRet = new List<EncodingInfo>(Encoding.GetEncodings());
				foreach (EncodingInfo encodingInfo in encodingsRet) {
					s_encodingsByCodePage[encodingInfo.CodePage] = encodingInfo.GetEncoding();
					s_encodingsByName[encodingInfo.Name] = encodingInfo;
					s_encodingsByName[encodingInfo.DisplayName] = encodingInfo;
				}
				// The sort affects only the returned array, not the lookups.
				encodingsRet.Sort((a, b) => String.CompareOrdinal(a.DisplayName, b.DisplayName));

				// Assigned last, so the unlocked check in GetAllEncodings sees either null or a
				// complete, sorted array.
				s_allEncodings = encodingsRet.ToArray();
			} finally {
				s_encodingsDictionariesLock.ExitWriteLock();
			}
		}

		private static EncodingInfo[] s_allEncodings;

		public static EncodingInfo[] GetAllEncodings() {
			if (s_allEncodings == null) {
				RegisterAllEncodings();
			}

			// Every caller receives the same array instance.
			return s_allEncodings;
		}

		private static Encoding GetEncoding(int codePage) {
			s_encodingsDictionariesLock.EnterReadLock();
			try {
				if (s_encodingsByCodePage.TryGetValue(codePage, out Encoding ret)) {
					return ret;
				}
			} finally {
				s_encodingsDictionariesLock.ExitReadLock();
			}

			return null;
		}

		private static Encoding GetEncoding(string str) {
			s_encodingsDictionariesLock.EnterReadLock();
			try {
				// Before GetAllEncodings has run, the name table is empty and every lookup goes
				// through Encoding.GetEncoding.
				if (s_encodingsByName.TryGetValue(str, out EncodingInfo ret)) {
					return ret.GetEncoding();
				}
			} finally {
				s_encodingsDictionariesLock.ExitReadLock();
			}

			try {
				// Encoding.GetEncoding throws ArgumentException for a name the runtime does not
				// know; that becomes null.
				return Encoding.GetEncoding(str);
			} catch (ArgumentException) {
				return null; // a name the runtime doesn't know
			}
		}
	}
}
