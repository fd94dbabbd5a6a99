/*
 * Plain serializable shape of the settings, which XmlSerializer reads from and writes to the
 * configuration file.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace QuaneTia.DomainLogon.Config
{
	public class Data
	{
		public string GatewayAPIKey;
		public string GatewayPort;
		public List<string> GatewayAddresses;
		public List<string> IPAddressExclusions;
		public List<string> UsernameExclusions;
		public bool AllowInsecureSSL;
	}
}
