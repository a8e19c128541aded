/*
 * Combines the build board name with the Hardware entry from /proc/cpuinfo into one CPU model
 * string, falling back to the board name alone on failure or no match.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace Evtelio
{
	public class ZTSystemInfo
	{
		public static string GetCPUModel()
		{		
			string HWmodel = Android.OS.Build.Board != null ? Android.OS.Build.Board : "";

			//Get more details from /proc/cpuinfo
			try 
			{ 
				string hardware = "";
				using (StreamReader sr = new StreamReader("/proc/cpuinfo"))
				{				
					hardware = sr.ReadToEnd();
				}
				
				//Search CPU model/variant string
				Match m = new Regex(@"Hardware\s*:\s*(.+)").Match(hardware);			
				if (m.Success)
				{
					// Only the first Hardware match is used; Trim drops the leading space when the
					// board name is empty, so "" becomes "X" rather than " X".
					HWmodel = HWmodel + " " + m.Groups[1].Captures[0];
					HWmodel = HWmodel.Trim();
				}
			}
			catch { }
			return HWmodel;
		}
	}
}
