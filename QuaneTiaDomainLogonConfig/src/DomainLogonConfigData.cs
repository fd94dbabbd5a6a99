/*
 * Loads and saves gateway logon settings as XML in a machine-wide application data folder,
 * converting between the serializable Data shape and this class's properties. Load throws on a
 * missing or unreadable file, while LoadOrDefault falls back to built-in defaults. Callers test a
 * username or address against the exclusion lists, which become case-insensitive whole-name
 * regexes and parsed IP addresses on demand.
 */
using System;
using System.Net;
using System.Xml.Serialization;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace QuaneTia.DomainLogon.Config
{
	public class DomainLogonConfigData
	{
		/// <summary>
		/// Copies references rather than list contents, so these lists are shared with the given
		/// Data.
		/// </summary>
		public DomainLogonConfigData(Data data)
		{
			GatewayAPIKey = data.GatewayAPIKey;
			GatewayAddresses = data.GatewayAddresses;
			GatewayPort = data.GatewayPort;
			IPAddressExclusions = data.IPAddressExclusions;
			UsernameExclusions = data.UsernameExclusions;
			AllowInsecureSSL = data.AllowInsecureSSL;
		}

 public static string GetApplicationDataFolder()
        {
            return Path.Combine(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                  "QuaneTia"),
                        "AD Login Service");
        }
		
		public static string GetConfigurationFilename()
		{
			return Path.Combine(GetApplicationDataFolder(), "configuration.xml");
		}
		
		/// <summary>
		/// Any failure, such as a missing file or malformed XML, yields the defaults instead of an
		/// exception.
		/// </summary>
		public static DomainLogonConfigData LoadOrDefault()
		{
			try
			{
				return Load();
			}
			catch (Exception)
			{
				return GetDefaultConfig();
			}
		}
		
		public static DomainLogonConfigData GetDefaultConfig()
		{
			return new DomainLogonConfigData(new Data
			{
				GatewayAPIKey = "",
				GatewayPort = "443",
				GatewayAddresses = new List<string>(),
				IPAddressExclusions = new List<string>(),
				UsernameExclusions = new List<string>(),
				AllowInsecureSSL = false
			});
		}
		
		public static DomainLogonConfigData Load()
		{
			// The file is opened before the try, so a missing file throws straight to the caller
			// with nothing to close.
			var file = File.OpenRead(DomainLogonConfigData.GetConfigurationFilename());
			try
			{
				var serializer = new XmlSerializer(typeof(Data));
				return new DomainLogonConfigData((Data)serializer.Deserialize(file));
			}
			finally
			{
				file.Close();
			}
		}

		public void Save()
		{
			var configFile = DomainLogonConfigData.GetConfigurationFilename();
			Directory.CreateDirectory(Path.GetDirectoryName(configFile));
			var file = File.OpenWrite(configFile);
			var data = new Data
				{
					GatewayAPIKey = GatewayAPIKey,
					GatewayAddresses = GatewayAddresses,
					GatewayPort = GatewayPort,
					IPAddressExclusions = IPAddressExclusions,
					UsernameExclusions = UsernameExclusions,
					AllowInsecureSSL = AllowInsecureSSL
			};

			try
			{
				// OpenWrite does not truncate, so without this a shorter document would leave the
				// old file's tail behind.
				file.SetLength(0);
				var serializer = new XmlSerializer(typeof(Data));
				serializer.Serialize(file, data);
			}
			catch (Exception e)
			{
				Console.WriteLine(e);
				throw;
			}
			finally
			{
				file.Close();
			}
		}

		public string GatewayAPIKey {get; set;}
		public string GatewayPort { get; set; }
		public List<string> GatewayAddresses { get; set; }
		public List<string> IPAddressExclusions { get; set; }
		public List<string> UsernameExclusions { get; set; }
		public bool AllowInsecureSSL { get; set; }
		
		/// <summary>
		/// Blank patterns are skipped and each pattern is anchored, so "admin.*" matches
		/// "Administrator" but not "sysadmin". The list is rebuilt on every access.
		/// </summary>
		public List<Regex> UsernameExclusionRegexs { get {return
		(from pattern in UsernameExclusions where !pattern.Trim().Equals("") 
		 	select
		 new Regex(String.Format("^({0})$", pattern.Trim()), RegexOptions.IgnoreCase)).ToList();}}

		/// <summary>
		/// Returns the first pattern that matches the whole username, or null when none does.
		/// </summary>
		public Regex ExcludeUsername(String username)
		{
			foreach (Regex pattern in UsernameExclusionRegexs)
			{
				if (pattern.IsMatch(username))
				{
					return pattern;
				}
			}
			return null;
		}

		public List<IPAddress> IPAddresses
		{
			get
			{
				// Any malformed non-blank entry makes the whole getter throw.
				return (from exclusion in IPAddressExclusions where !exclusion.Trim().Equals("") select ToIPAddress(exclusion)).ToList();
			}
		}

		private IPAddress ToIPAddress(string value)
		{
			var numbers = value.Split('.');
			if (numbers.Length != 4)
			{
				throw new Exception("Invalid IP address");
			}

			foreach (var number in numbers)
			{
				var n = int.Parse(number);
				// Rejects forms that int.Parse accepts but a dotted quad should not. For example,
				// "010" parses to 10, whose text is shorter, and "-1" fails the range check.
				if (n.ToString().Length != number.Length ||
				    n < 0 || n > 255)
				{
					throw new Exception("Invalid IP address");
				}
			}

			return IPAddress.Parse(value);
		}
		
		/// <summary>
		/// Compares the exact, case-sensitive string against the raw, untrimmed entries, and
		/// returns the matching entry or null.
		/// </summary>
		public String ExcludeIP(String ipAddress)
		{
			foreach (String ip in IPAddressExclusions)
			{
				if (ipAddress.Equals(ip))
				{
					return ip;
				}
			}
			return null;
		}
	}
}
