// Stand-in for WMI (System.Management) and the TPM, built in place of the real package where
// there is no Windows. It is not WMI: the one Win32_TPM instance is a text file of Name=value
// lines, whose path the environment variable TPM_STATE_FILE holds. Only the members that
// selritia calls are here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
	public enum AuthenticationLevel
	{
		PacketPrivacy = 6
	}

	public class ConnectionOptions
	{
		public AuthenticationLevel Authentication { get; set; }
		public string Username { get; set; }
		public string Password { get; set; }
	}

	public class ManagementScope
	{
		internal string sPath;

		public ManagementScope(string path, ConnectionOptions options)
		{
			sPath = path;
		}

		//The stand-in TPM is on this machine, so there is nothing to connect to.
		public void Connect()
		{
		}
	}

	public class ObjectQuery
	{
		internal string sQuery;

		public ObjectQuery(string query)
		{
			sQuery = query;
		}
	}

	public class ManagementObjectSearcher
	{
		private ManagementScope oScope;
		private ObjectQuery oQuery;

		public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
		{
			oScope = scope;
			oQuery = query;
		}

		//Answers the one Win32_TPM instance when the TPM file exists, otherwise no instance.
		public ManagementObjectCollection Get()
		{
			List<ManagementObject> oObjects = new List<ManagementObject>();
			string sTpmFile = Environment.GetEnvironmentVariable("TPM_STATE_FILE");

			if (oScope.sPath.EndsWith("root\\CIMv2\\Security\\MicrosoftTPM", StringComparison.OrdinalIgnoreCase)
				&& Regex.IsMatch(oQuery.sQuery, @"^\s*select\s.+\sfrom\s+Win32_TPM\s*$", RegexOptions.IgnoreCase)
				&& false == String.IsNullOrEmpty(sTpmFile) && File.Exists(sTpmFile))
			{
				oObjects.Add(new ManagementObject(sTpmFile));
			}

			return new ManagementObjectCollection(oObjects);
		}
	}

	public class ManagementObjectCollection : IEnumerable
	{
		private List<ManagementObject> oObjects;

		internal ManagementObjectCollection(List<ManagementObject> objects)
		{
			oObjects = objects;
		}

		public IEnumerator GetEnumerator()
		{
			return oObjects.GetEnumerator();
		}
	}

	public class ManagementObject
	{
		//WBEM_E_NOT_FOUND: the TPM file has no line for the method
		const uint NOT_FOUND = 0x80041002;
		const string PP_REQUEST = "PhysicalPresenceRequest";

		private string sTpmFile;

		internal ManagementObject(string tpmFile)
		{
			sTpmFile = tpmFile;
		}

		//The value of the property's line, typed as WMI types it, or null where there is none.
		public object this[string propertyName]
		{
			get
			{
				foreach (string sLine in File.ReadAllLines(sTpmFile))
				{
					int iEquals = sLine.IndexOf('=');
					if (iEquals > 0 && sLine.Substring(0, iEquals) == propertyName)
					{
						string sValue = sLine.Substring(iEquals + 1);
						bool bValue;
						uint uiValue;

						if (bool.TryParse(sValue, out bValue))
							return bValue;
						if (uint.TryParse(sValue, NumberStyles.None, CultureInfo.InvariantCulture, out uiValue))
							return uiValue;
						return sValue;
					}
				}
				return null;
			}
		}

		//SetPhysicalPresenceRequest records the request for the firmware, which acts on it at the
		//next restart. Any other method answers the value of the line named after it in args[0].
		public object InvokeMethod(string methodName, object[] args)
		{
			if (methodName == "SetPhysicalPresenceRequest")
			{
				List<string> oLines = new List<string>(File.ReadAllLines(sTpmFile));
				string sRequest = PP_REQUEST + "=" + args[0];
				int iLine = oLines.FindIndex(sLine => sLine.StartsWith(PP_REQUEST + "="));

				if (iLine < 0)
					oLines.Add(sRequest);
				else
					oLines[iLine] = sRequest;

				File.WriteAllLines(sTpmFile, oLines);
				return 0u;
			}

			object oValue = this[methodName];
			if (oValue == null)
			{
				return NOT_FOUND;
			}

			args[0] = oValue;
			return 0u;
		}
	}
}
