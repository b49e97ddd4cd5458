/*
 * Formats numbers, times, dates, frames and axis positions as fixed text, mostly in the invariant
 * culture so output does not change with locale, and cleans up program names and long strings.
 * Frame, position and offset strings are built from Double0, Double3 and Double4, and
 * Position3(Matrix) gets its six values through GetArray. KUKAProgName also backs the TextBox
 * helper CheckForSimpleString.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Windows;
using VisualComponents.Create3D;
using NordaVio.Applications.Types;

namespace NordaVio.Applications.Helpers
{
	public static class Strings
	{


		public static string FileSize(long lFileSize)
		{
			// Uses the current culture, so separators follow the user's locale: 1234567 gives
			// "1,234,567" under en-US.
			return lFileSize.ToString("N0", CultureInfo.CurrentCulture);
		}


		public static string FileDate(DateTime myDate)
		{
			return myDate.ToString("dddd dd MMMM yyyy HH:mm:ss",CultureInfo.CurrentCulture);
		}


		public static string MSecAsHHMMSS(int lMSec)
		{
			// Integer division drops the milliseconds, so 5999 ms becomes 5 s, which is
			// "00:00:05".
			return SecAsHHMMSS(lMSec / 1000);
		}

		public static string SecAsHHMMSS(int lSec)
		{
			// Example: 3725 s gives hours 1, mins (3725 - 3600) / 60 = 2 and secs 5, so
			// "01:02:05". TwoDigitTime keeps only the last two digits, so 100 hours shows as "00".
			int hours = (int)Math.Floor(lSec / (double)3600);
			int mins = (int)Math.Floor((lSec - (hours * 3600)) / (double)60);
			int secs = lSec - (hours * 3600) - (mins * 60);

			return TwoDigitTime(hours) + ":" + TwoDigitTime(mins) + ":" + TwoDigitTime(secs);
		}

		public static string NowAsYYYYMMDD()
		{
			return DateAsYYYYMMDD(DateTime.Now);
		}

		public static string NowAsYYYYMMDDHHMM()
		{
			return DateAsYYYYMMDDHHMM(DateTime.Now);
		}

		public static string DateAsYYYYMMDD(DateTime myDate)
		{
			return myDate.Year.ToString("0000", CultureInfo.InvariantCulture) + "-" + TwoDigitTime(myDate.Month) + "-" + TwoDigitTime(myDate.Day);
		}

		public static string DateAsYYYYMMDDHHMM(DateTime myDate)
		{
			return myDate.Year.ToString("0000", CultureInfo.InvariantCulture) + "-" + TwoDigitTime(myDate.Month) + "-" + TwoDigitTime(myDate.Day) + "-" + TwoDigitTime(myDate.Hour) + "_" + TwoDigitTime(myDate.Minute);
		}


		public static string TwoDigitTime(int number)
		{
			string s = number.ToString("00", CultureInfo.InvariantCulture);
			// The "00" format pads to at least two digits, and Substring keeps the last two: 7
			// gives "07", 123 gives "23", and -5 formats as "-05", which gives "05".
			return s.Substring(s.Length - 2, 2);
		}



		public static bool IsKUKAProgName(string sProgName)
		{
			// A name counts as valid when cleaning it leaves it unchanged, ignoring case. Because
			// KUKAProgName trims, a name with surrounding spaces compares unequal and counts as
			// invalid.
			return String.Compare(sProgName, KUKAProgName(sProgName), true, CultureInfo.InvariantCulture) == 0;
		}
		public static string KUKAProgName(this string sProgName)
		{
			// Trim throws on a null input. An empty or whitespace-only name becomes "KUKA".
			sProgName = sProgName.Trim();
			if (string.IsNullOrEmpty(sProgName))
			{
				return "KUKA";
			}

			// Prefix a letter when the name starts with a digit
			if (Char.IsDigit(sProgName, 0))
			{
				// "9axis" becomes "A9axis". The prefix is added before KUKAString truncates, so
				// the result still fits in 24 characters.
				return KUKAString("A" + sProgName);
			}

			return KUKAString(sProgName);
		}
		private static string KUKAString(string sProgName)
		{
			// Do not exceed 24 characters
			if (sProgName.Length > 24)
			{
				sProgName = sProgName.Substring(0, 24);
			}

			char[] sValidName = sProgName.ToCharArray();
			for (int i = 0; i < sValidName.Length; i++)
			{
				char c = sValidName[i];
				// Only ASCII letters, digits and '_' are kept. Every other character, including
				// spaces and accented letters, becomes '_' and the length stays the same, so
				// "Weld-Seam 2" gives "Weld_Seam_2".
				if (!((c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || c == '_'))
				{
					sValidName[i] = '_';
				}
			}
			return new String(sValidName);

		}

		public static string Output(string data, int L)
		{
			if (double.TryParse(data, NumberStyles.Float, CultureInfo.InvariantCulture, out var result))
			{
				// The format allows up to L decimals and drops trailing zeros: with L=2, "3.14159"
				// gives "3.14" and "2.5" gives "2.5". Text that does not parse gives "0".
				string formatStr = "#0." + new String('#', L);
				return result.ToString(formatStr, CultureInfo.InvariantCulture);
			}
			else
			{
				return "0";
			}
		}
		public static string Output(int data, int L)
		{
			// L is ignored for integers.
			return data.ToString(CultureInfo.InvariantCulture);
		}
		public static string Output(double data, int L)
		{
			string formatStr = "#0." + new String('#', L);
			return data.ToString(formatStr, CultureInfo.InvariantCulture);
		}

		public static string Bool0(bool bBool)
		{
			if (bBool) return "1";
			return "0";
		}

		public static bool Bool0(string sBool)
		{
			if (string.IsNullOrWhiteSpace(sBool)) return false;
			int num = 0;
			// Any nonzero integer such as "1" or "-3" gives true, and "0" gives false. Text that
			// is not a number is true only for "true" in any case, so "yes" gives false.
			if(int.TryParse(sBool, out num))
			{
				return num != 0;
			}
			else
			{
				return string.Equals("TRUE",sBool,StringComparison.InvariantCultureIgnoreCase);
			}

		}

		public static string Double0(double dVal)
		{
			return dVal.ToString("F0", CultureInfo.InvariantCulture);
		}
		public static string Double3(double dVal)
		{
			return dVal.ToString("F3", CultureInfo.InvariantCulture);
		}
		public static string Double4(double dVal)
		{
			return dVal.ToString("F4", CultureInfo.InvariantCulture);
		}
		public static string Long0(long lVal)
		{
			return lVal.ToString(CultureInfo.InvariantCulture);
		}
		public static string Byte0(byte bVal)
		{
			return bVal.ToString(CultureInfo.InvariantCulture);
		}

		public static string Single0(float sVal)
		{
			return sVal.ToString("F0", CultureInfo.InvariantCulture);
		}
		public static string Single3(float sVal)
		{
			return sVal.ToString("F3", CultureInfo.InvariantCulture);
		}
		public static string Single4(float sVal)
		{
			return sVal.ToString("F4", CultureInfo.InvariantCulture);
		}

		public static string Frame0(rFrame f)
		{
			// Every field is rounded to a whole number. Frame3 uses three decimals for X, Y and Z
			// and four for A, B and C.
			return "{X " + Double0(f.X) + ",Y " + Double0(f.Y) + ",Z " + Double0(f.Z) + ",A " + Double0(f.A) + ",B " + Double0(f.B) + ",C " + Double0(f.C) + "}";
		}

		public static string Frame3(rFrame f)
		{
			return "{X " + Double3(f.X) + ",Y " + Double3(f.Y) + ",Z " + Double3(f.Z) + ",A " + Double4(f.A) + ",B " + Double4(f.B) + ",C " + Double4(f.C) + "}";
		}

		public static string NullFrame()
		{
			return "{X 0,Y 0,Z 0,A 0,B 0,C 0}";
		}

		public static string Position0(double[] p)
		{
			// Needs at least six elements in X, Y, Z, A, B, C order; a shorter array throws
			// IndexOutOfRangeException.
			return "{X " + Double0(p[0]) + ",Y " + Double0(p[1]) + ",Z " + Double0(p[2]) + ",A " + Double0(p[3]) + ",B " + Double0(p[4]) + ",C " + Double0(p[5]) + "}";
		}

		public static string Position3(double[] p)
		{
			return "{X " + Double3(p[0]) + ",Y " + Double3(p[1]) + ",Z " + Double3(p[2]) + ",A " + Double4(p[3]) + ",B " + Double4(p[4]) + ",C " + Double4(p[5]) + "}";
		}
		public static string Position3(Matrix M)
		{
			return Position3(M.GetArray());
		}

		public static string AxesPos4(this rAxisPos axes)
		{
			return "{A1 " + Double4(axes.A1) + ",A2 " + Double4(axes.A2) + ",A3 " + Double4(axes.A3) + ",A4 " + Double4(axes.A4) + ",A5 " + Double4(axes.A5) + ",A6 " + Double4(axes.A6) + ",E1 "
					+ Double4(axes.E1) + ",E2 " + Double4(axes.E2) + ",E3 " + Double4(axes.E3) + ",E4 " + Double4(axes.E4) + ",E5 " + Double4(axes.E5) + ",E6 " + Double4(axes.E6) + "}";
		}

		public static string StripString(string sTxt)
		{
			return StripStringLen(sTxt, 50);
		}

		public static string StripStringLen(string sTxt, int L)
		{
			if (sTxt.Length > L)
			{
				// Keeps the first 13 characters, "..." and the last L-15 characters. With L=50 an
				// 80-character string gives 13 + 3 + 35 = 51 characters. L must be at least 15, or
				// the length passed to Substring is negative and it throws.
				return sTxt.Substring(0, 13) + "..." + sTxt.Substring(sTxt.Length - L + 15, L - 15);
			}
			return sTxt;
		}

		public static string LimitStringLen(string sTxt, int L)
		{
			if (sTxt.Length > L)
			{
				return sTxt.Substring(0, L);
			}
			return sTxt;
		}

		public static bool UnixType(this string sTxt)
		{
			// Counts as Unix text only when there is at least one LF and no CR anywhere.
			return sTxt.Contains("\n") && !sTxt.Contains("\r");
		}

		public static bool CheckNumeric(object value)
		{
			if (value is String)
			{
				string s = ((string)value).Trim();
				return Double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out _);
			}
			// Only strings are checked, so any other object, including a boxed number or null,
			// counts as numeric.
			return true;
		}

		public static string Truncate(string source, int length)
		{
			// Null or empty input comes back unchanged, whereas LimitStringLen throws on null.
			if (!string.IsNullOrEmpty(source) && source.Length > length)
			{
				source = source.Substring(0, length);
			}
			return source;
		}

		public static string OffsetExpressionNull()
		{
			//			  Tx(1).Ty(2).Tz(3).Rz(4).Ry(5).Rx(6)

			return "Tx(0).Ty(0).Tz(0).Rz(0).Ry(0).Rx(0)";
		}

		public static string OffsetExpressionDPos(double[] dpos)
		{
			//			  Tx(1).Ty(2).Tz(3).Rz(4).Ry(5).Rx(6)

			return "Tx(" + Double3(dpos[0]) + ").Ty(" + Double3(dpos[1]) + ").Tz(" + Double3(dpos[2]) + ").Rz(" + Double4(dpos[3]) + ").Ry(" + Double4(dpos[4]) + ").Rx(" + Double4(dpos[5]) + ")";
		}



		public static string CommentRtfToTxt(string sInput, bool combineLines = true )
		{
			string sOutput = string.Empty;

			// Only text that starts with "{\rtf" is converted through a Windows Forms RichTextBox
			// to plain text; any other text is used as is.
			if (sInput.StartsWith(@"{\rtf"))
			{
				using (System.Windows.Forms.RichTextBox rtbComment = new System.Windows.Forms.RichTextBox())
				{
					if (rtbComment == null) return sOutput;
					rtbComment.Rtf = sInput;
					sOutput = rtbComment.Text;
				}
			}
			else
			{
				sOutput = sInput;
			}
			if (combineLines)
			{
				// make sure we only have 1 kind of carriage return
				sOutput = sOutput.Replace("\r\n", "&&");	// Windows
				sOutput = sOutput.Replace("\n", "&&");	// Unix
				// remove trailing &
				sOutput = sOutput.TrimEnd('&');
			}

			return sOutput;

		}




	}



}
