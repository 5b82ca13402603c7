/*
 * Collects hardware identifiers from the host: MAC addresses through NetworkInterface, and a disk
 * identifier from a platform-specific shell command. The private platform property picks which
 * command GetHardDiskSerialNumber runs. The MAC methods do not depend on it.
 */
using System;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace ValraNix.Others
{
	internal static class Helpers
	{
		static bool isWindow() => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
		static bool isOSX() => RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
		static bool isLinux() => RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
		/// <summary>
		/// Windows is checked first and returns at once. A platform matching none of the three
		/// checks yields null, which sends GetHardDiskSerialNumber to its final "none" branch.
		/// </summary>
		private static string platform
		{
			get
			{
				string rt = null;
				if (isWindow()) { return "Windows"; }
				if (isOSX()) { rt = "OSX"; }
				else if (isLinux()) { rt = "Linux"; }
				return rt;
			}
		}

		public static string GetMacAddress()
		{
			var macAddress = "";
			var nis = NetworkInterface.GetAllNetworkInterfaces();

			for (var i = 0; i < nis.Length; i++)
			{
				var ni = nis[i];
				// Only the first Ethernet adapter that is up is used. If there is none, the
				// address stays empty and the method returns "".
				if (ni.NetworkInterfaceType == NetworkInterfaceType.Ethernet && ni.OperationalStatus == OperationalStatus.Up)
				{
					macAddress += ni.GetPhysicalAddress().ToString();
					break;
				}
			}

			var step = 2;
			char delimiter = '-';
			var stringBuilder = new StringBuilder(macAddress);
			// Inserts a dash after every two hex characters. For "AABBCCDDEEFF" the loop runs 6
			// times, inserting at 2, 5, 8, 11, 14 and 17, which gives "AA-BB-CC-DD-EE-FF-". The
			// trailing dash is then removed below.
			for (var index = 0; index < macAddress.Length / step; index++)
			{
				stringBuilder.Insert((index + 1) * step + index, delimiter);
			}
			macAddress = stringBuilder.ToString();
			if (macAddress.EndsWith("-"))
			{
				macAddress = macAddress.Remove(macAddress.Length - 1, 1);
			}

			return macAddress;
		}

		// 사용자가 쉽게 식별할 수 있는 맥어드레스 획득
		public static string GetAllMacAddress()
		{
			string strMacAddress = string.Empty;
			var adapters = NetworkInterface.GetAllNetworkInterfaces();
			foreach (var adapter in adapters)
			{
				var tempMacAddress = adapter.GetPhysicalAddress().ToString();
				if (tempMacAddress != string.Empty)
				{
					// Each address is prepended, so adapters appear in reverse enumeration order.
					// For A then B, this gives "A," and then "B,A,". The trailing comma is then
					// trimmed.
					strMacAddress = tempMacAddress + "," + strMacAddress;
				}
			}
			if (strMacAddress.EndsWith(","))
			{
				strMacAddress = strMacAddress.Remove(strMacAddress.Length - 1, 1);
			}
			return strMacAddress;
		}
		public static string GetHardDiskSerialNumber()
		{
			var result = platform;
			if (result == "Windows")
			{
				var command = "wmic diskdrive get serialnumber";

				result = "";
				using (Process process = new Process())
				{
					process.StartInfo.FileName = "cmd.exe";
					process.StartInfo.Arguments = "/c " + command + "";
					process.StartInfo.UseShellExecute = false;
					process.StartInfo.RedirectStandardOutput = true;
					process.StartInfo.RedirectStandardError = true;
					process.Start();
					// Standard error is appended to standard output, so any error text becomes
					// part of the returned value.
					result += process.StandardOutput.ReadToEnd();
					result += process.StandardError.ReadToEnd();
					process.WaitForExit();
				}
				if (result != null)
				{
					// Removes every line break, so the header and the serials of several disks end
					// up in one unbroken string.
					result = Regex.Replace(result, "\r\r\n|\r|\n|\r\n", "");
				}
			}
			else if (result == "Linux")
			{
				const string command = "/bin/bash";
				// Keeps the text between the first pair of double quotes on each blkid line that
				// contains UUID=.
				const string args = "blkid | grep UUID= | cut -d'\"' -f2";
				try
				{
					ProcessStartInfo start = new ProcessStartInfo(command, new[] { "-c", args });
					start.RedirectStandardOutput = true;
					start.UseShellExecute = false;
					start.CreateNoWindow = true;
					Process p = new Process { StartInfo = start };
					p.Start();
					string sOut = p.StandardOutput.ReadToEnd();

					// Joins the UUIDs of all devices into one string with no separator.
					sOut = sOut.Replace("\n", "").Replace("\r", "").Replace("\r\n", "").Replace("\r\r\n", "").Replace("\r|\n|\r\n", "");

					result = sOut;
				}
				catch (Exception)
				{
					result = "";
				}
			}
			else if (result == "OSX")
			{
				const string command = "/usr/sbin/system_profiler";
				const string args = "SPHardwareDataType";
				try
				{
					ProcessStartInfo start = new ProcessStartInfo(command, args);
					start.RedirectStandardOutput = true;
					start.UseShellExecute = false;
					start.CreateNoWindow = true;
					Process p = new Process { StartInfo = start };
					p.Start();
					string all = p.StandardOutput.ReadToEnd();
					all = all.Replace("\n", "").Replace("\r", "").Replace("\r\n", "").Replace("\r\r\n", "").Replace("\r|\n|\r\n", "");
					// On macOS the result is "none" when the command runs, and the exception
					// message when starting or reading it throws.
					result = "none";
				}
				catch (Exception e)
				{
					result = e.Message;
				}
			}
			else
			{
				result = "none";
			}
			return result;
		}
		/// <summary>
		/// Same result as GetMacAddress.
		/// </summary>
		internal static string GetMac() => GetMacAddress();
		private static string clientid = string.Empty;
	}
}
