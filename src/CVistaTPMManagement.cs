using System;
using System.Management;

namespace selritia
{
	class CVistaTPMManagement
	{
		#region "Constants"

		//Masks for exact settings passed in to setTPMState
		const uint TPM_DISABLED_AND_DEACTIVATED = 0x00;
		const uint TPM_ENABLED = 0x01;
		const uint TPM_ACTIVATED = 0x02;
		const uint TPM_OWNED = 0x04;

		private bool bSilent = true;
		#endregion

		#region "Enums"

		//PhysicalPresenceVersionInfo Values
		enum Transitions : uint
		{
			TRANSITION_NONE = 0,	//No reboot or shutdown required
			TRANSITION_SHUTDOWN = 1,	//A transactional shutdown is required to complete the operation
			TRANSITION_REBOOT = 2,	//A transactional reboot is required to complete the operation
			TRANSITION_OTHER = 3	//An unknown transition is required to complete the operation
		}

		//List of supported physical presence operation values for SetPhysicalPresenceRequest method in Win32_TPM class
		enum PhysicalPresenceOps : uint
		{
			TPM_NONE = 0,	//No PP requested
			TPM_ENABLE = 1,
			TPM_DISABLE = 2,
			TPM_ACTIVATE = 3,
			TPM_DEACTIVATE = 4,
			TPM_CLEAR = 5,
			TPM_ENABLE_AND_ACTIVATE = 6,
			TPM_DISABLE_AND_DEACTIVATE = 7
		}

		//These values are indicated by the WMI provider by number
		//But aren't specifically defined in the WMI provider.
		enum SupportedTPMs : uint
		{
			Atmel=0x41544D4C,	//'ATML'
			Broadcom=0x4252434D,	//'BRCM'
			Infineon=0x49465800,	//'IFX\x00'
			National=0x4E534D20,	//'NSM '
			STMicro=0x53544D20,	//'STM '
			Lenovo=0x4C474C2E,	//'LGL.'
			Sinosun=0x534E5300,	//'SNS\x00'
			WinBond=0x57454300	//'WEC\x00'
		}

		//TPM Supported System Operations
		enum supportedOperations
		{
			GET_STATE = 0,
			SET_STATE,
			SHOWINFO,
		}

		#endregion

		#region "Structures"

		//Stores information relating to a manufacturer version
		struct TPMINFO
		{
			//From TPM WMI provider, Win32_TPM class
			public string specVersion;
			public string manufacturerVersion;
			public string manufacturerVersionInfo;
			public SupportedTPMs manufacturerId;

			//From physical presence interface TPM WMI provider (Win32_tcgPhysicalPresenceInterface)
			public Transitions physicalPresenceTransition;
			public string physicalPresenceInterfaceVersion;

			//bools required as TPM does not specifically set a boolean
			public bool isEnabled;
			public bool isOwned;
			public bool isActivated;
			public bool isPhysicalClearDisabled;
			public bool isOwnerClearDisabled;
			public bool isPhysicalPresenceHardwareEnabled;
			public bool isOwnershipAllowed;
			public bool isEndorsementKeyPairPresent;
			public bool isSrkAuthCompatible;
		}
		#endregion

		#region "Instance Vars"
		private TPMINFO tpmInfo;
		private supportedOperations requestedOperation;
		private uint uiTPMStateToSet;
		private bool bLocal;

		//The TPM ManagementObject
		ManagementObject tpmManagementObject;
		#endregion

		#region "Utility Methods"
		private bool parseCommandLine(string[] args)
		{
			bool bStatus = false;
			bool bValidCmdLine = false;

			// With no arguments the tool behaves as /showinfo and always prints, because bSilent
			// is turned off here.
			if (args.Length == 0)
			{
				requestedOperation = supportedOperations.SHOWINFO;
				bSilent = false;
				bValidCmdLine = true;
			}

			// Switches are compared case-insensitively. Any unknown argument, or a second
			// operation switch after one is already accepted, rejects the whole command line.
			foreach (String strArg in args)
			{
				if (strArg.ToLower() == "/showinfo")
				{
					if (bValidCmdLine == false)
					{
						requestedOperation = supportedOperations.SHOWINFO;
						bSilent = false;
						bValidCmdLine = true;
						continue;
					}
					else
					{
						// Only one operation switch is allowed. For example, "/showinfo /getstate"
						// falls through to the usage text.
						bValidCmdLine = false;
						break;
					}
				}

				// /verbose can appear before or after the operation switch. It only turns on
				// console output and never sets bValidCmdLine by itself.
				if (strArg.ToLower() == "/verbose")
				{
					bSilent = false;

					continue;
				}

				if (strArg.ToLower() == "/getstate")
				{
					if (bValidCmdLine == false)
					{
						requestedOperation = supportedOperations.GET_STATE;
						bValidCmdLine = true;
						continue;
					}
					else
					{
						bValidCmdLine = false;
						break;
					}
				}

				// The prefix is matched case-insensitively, so "/SETSTATE:1" is accepted as well.
				if (strArg.ToLower().StartsWith("/setstate:"))
				{
					if (bValidCmdLine == false)
					{
						try
						{
							int iColonPosition;
							string uiStateString;

							iColonPosition = strArg.IndexOf(':');
							// The whole text after the colon is read, so "/setstate:37" is out of
							// range. An empty or non-numeric value throws, and the catch below
							// leaves the line rejected.
							uiStateString = strArg.Substring(iColonPosition + 1);

							uiTPMStateToSet = System.UInt32.Parse(uiStateString);

							//value must be 0, 1, 2, or 3.
							if (uiTPMStateToSet <= 3)
							{
								requestedOperation = supportedOperations.SET_STATE;

								bValidCmdLine = true;
							}
						}
						catch (Exception)
						{
							// Leaving the loop with bValidCmdLine still false makes the method
							// print usage and return false.
							break;
						}

						continue;
					}
					else
					{
						bValidCmdLine = false;
						break;
					}
				}

				bValidCmdLine = false;
				break;
			}

			if (bValidCmdLine == false)
			{
				Console.WriteLine("Usage: selritia [/verbose] [/showinfo | /getstate | /setstate:<state>]");
				Console.WriteLine("\t<state> - Must be a valid integer value");
			}
			else
			{
				bStatus = true;
			}

			return bStatus;
		}

		//This method finds the TPM (if it exists) on the local host.
		private bool Find(out bool bFound)
		{
			bLocal = true;

			string sMachineScope = "root\\CIMv2\\Security\\MicrosoftTPM";

			return DoSearch(sMachineScope, null, null, out bFound);
		}

		//This method finds the TPM (if it exists) on the specified host.
		private bool Find(string MachineName, string UserName, string Password, out bool bFound)
		{
			bLocal = false;
			string sMachineScope;

			// The host name is placed in front of the TPM namespace path, for example
			// "\\host\root\CIMv2\Security\MicrosoftTPM".
			sMachineScope = "\\\\" + MachineName + "\\root\\CIMv2\\Security\\MicrosoftTPM";

			return DoSearch(sMachineScope, UserName, Password, out bFound);
		}

		//This method performs the WMI query to find the TPM on local and remote hosts.  It
		//sets the tpmManagementObject member if found.
		private bool DoSearch(string scope, string UserName, string Password, out bool bFound)
		{
			bool bStatus = false;
			bFound = false;

			ConnectionOptions oConnectionOptions = new ConnectionOptions();

			//Most secure authentication options
			oConnectionOptions.Authentication = AuthenticationLevel.PacketPrivacy;
			ManagementScope oManagementScope = new ManagementScope(scope, oConnectionOptions);

			try
			{
				// Only remote scopes are connected explicitly with credentials. The local scope is
				// used by the searcher without a user name or password.
				if (false == bLocal)
				{
					oConnectionOptions.Username = UserName;
					oConnectionOptions.Password = Password;

					if (false == bSilent)
					{
						Console.WriteLine("Attempting connection...");
					}
					oManagementScope.Connect();
				}

				ObjectQuery oObjectQuery = new ObjectQuery("Select * from Win32_TPM");
				ManagementObjectSearcher oSearcher = new ManagementObjectSearcher(oManagementScope, oObjectQuery);
				ManagementObjectCollection oObjectCollection = oSearcher.Get();

				//Even though this should return a single management object in the
				//collection, use foreach way of accessing for sake of robustness.
				foreach (ManagementObject oManagementObject in oObjectCollection)
				{
					bFound = true;
					tpmManagementObject = oManagementObject;
				}

				// This is true whenever the query ran, even if no TPM was returned. Callers must
				// check bFound as well as the return value.
				bStatus = true;
			}
			catch (Exception oException)
			{
				// The connection or query failed, for example when access to the TPM namespace is
				// denied; the cause is printed before the caller reports that no TPM was found.
				if (false == bSilent)
				{
					Console.WriteLine("Error occurred while searching for the TPM: " + oException.Message);
				}
			}

			return bStatus;
		}
		#endregion

		#region "TPM Operations"
		//Gets TPM status information and stores the data in the tpmInfo struct.
		public bool getTPMStatus()
		{
			bool bStatus = true;

			//Get the Win32_TPM class info
			if (tpmManagementObject["SpecVersion"] != null)
				tpmInfo.specVersion = tpmManagementObject["SpecVersion"].ToString().ToLower();
			if (tpmManagementObject["ManufacturerVersion"] != null)
				tpmInfo.manufacturerVersion = tpmManagementObject["ManufacturerVersion"].ToString().ToLower();
			if (tpmManagementObject["ManufacturerVersionInfo"] != null)
				tpmInfo.manufacturerVersionInfo = tpmManagementObject["ManufacturerVersionInfo"].ToString().ToLower();
			// ManufacturerId is cast straight to the enum. An ID not listed in SupportedTPMs still
			// converts and is shown as its number by ToString.
			if (tpmManagementObject["ManufacturerId"] != null)
				tpmInfo.manufacturerId = (SupportedTPMs)(tpmManagementObject["ManufacturerId"]);

			//Get the Win32_tcgPhysicalPresenceInterface class info
			if (tpmManagementObject["PhysicalPresenceVersionInfo"] != null)
				tpmInfo.physicalPresenceInterfaceVersion = tpmManagementObject["PhysicalPresenceVersionInfo"].ToString().ToLower();

			//Some common parameters
			object[] methodArgs = { null };
			uint uiRet = 0;
			// The single out-argument slot is reused by every Is* call below. Its value is only
			// read when that call returns 0.
			methodArgs[0] = false;

			//IsEnabled
			if (bStatus)
			{
				// A non-zero result from IsEnabled, IsOwned or IsActivated fails the whole status
				// read. The later flag queries only keep their default false when they fail.
				uiRet = (uint)tpmManagementObject.InvokeMethod("IsEnabled", methodArgs);
				if (uiRet == 0)
				{
					tpmInfo.isEnabled = ((bool)methodArgs[0]);
				}
				else
					bStatus = false;
			}

			//IsOwned
			if (bStatus)
			{
				uiRet = (uint)tpmManagementObject.InvokeMethod("IsOwned", methodArgs);
				if (uiRet == 0)
				{
					tpmInfo.isOwned = ((bool)methodArgs[0]);
				}
				else
					bStatus = false;
			}

			//IsActivated
			if (bStatus)
			{
				uiRet = (uint)tpmManagementObject.InvokeMethod("IsActivated", methodArgs);
				if (uiRet == 0)
				{
					tpmInfo.isActivated = ((bool)methodArgs[0]);
				}
				else
					bStatus = false;
			}

			//IsPhysicalClearDisabled
			if (bStatus)
			{
				uiRet = (uint)tpmManagementObject.InvokeMethod("IsPhysicalClearDisabled", methodArgs);
				if (uiRet == 0)
				{
					tpmInfo.isPhysicalClearDisabled = ((bool)methodArgs[0]);
				}
			}

			//IsOwnerClearDisabled
			if (bStatus)
			{
				uiRet = (uint)tpmManagementObject.InvokeMethod("IsOwnerClearDisabled", methodArgs);
				if (uiRet == 0)
				{
					tpmInfo.isOwnerClearDisabled = ((bool)methodArgs[0]);
				}
			}

			//IsPhysicalPresenceHardwareEnabled
			if (bStatus)
			{
				uiRet = (uint)tpmManagementObject.InvokeMethod("IsPhysicalPresenceHardwareEnabled", methodArgs);
				if (uiRet == 0)
				{
					tpmInfo.isPhysicalPresenceHardwareEnabled = ((bool)methodArgs[0]);
				}
			}

			//IsOwnershipAllowed
			if (bStatus)
			{
				uiRet = (uint)tpmManagementObject.InvokeMethod("IsOwnershipAllowed", methodArgs);
				if (uiRet == 0)
				{
					tpmInfo.isOwnershipAllowed = ((bool)methodArgs[0]);
				}
			}

			//IsEndorsementKeyPairPresent
			if (bStatus)
			{
				uiRet = (uint)tpmManagementObject.InvokeMethod("IsEndorsementKeyPairPresent", methodArgs);
				if (uiRet == 0)
				{
					tpmInfo.isEndorsementKeyPairPresent = ((bool)methodArgs[0]);
				}
			}

			//IsSrkAuthCompatible
			if (bStatus)
			{
				uiRet = (uint)tpmManagementObject.InvokeMethod("IsSrkAuthCompatible", methodArgs);
				if (uiRet == 0)
				{
					tpmInfo.isSrkAuthCompatible = ((bool)methodArgs[0]);
				}
			}

			//GetPhysicalPresenceTransition
			if (bStatus)
			{
				// The transition is read here, before any change is made. Main reports this cached
				// value as the requirement after a set request.
				uiRet = (uint)tpmManagementObject.InvokeMethod("GetPhysicalPresenceTransition", methodArgs);
				if (uiRet == 0)
				{
					// The returned value is cast without a range check. A value outside 0 to 3
					// matches no case in showPhysicalPresenceTransitionRequirement, so nothing is
					// printed for it.
					tpmInfo.physicalPresenceTransition = (Transitions)(methodArgs[0]);
				}
				else
					bStatus = false;
			}
			return bStatus;
		}
		#endregion

		#region "Methods"
		//Displays the TPM status stored in tpmInfo
		public void displayTPMStatus()
		{
			//Display TPM status values
			Console.WriteLine("---TPM Info---");
			Console.WriteLine("Spec version: " + tpmInfo.specVersion);
			Console.WriteLine("Manufacturer version: " + tpmInfo.manufacturerVersion);
			Console.WriteLine("Manufacturer version info: " + tpmInfo.manufacturerVersionInfo);
			Console.WriteLine("Manufacturer ID: " + (tpmInfo.manufacturerId).ToString());
			Console.WriteLine("Physical presence interface version: " + tpmInfo.physicalPresenceInterfaceVersion);
			Console.WriteLine();
			Console.WriteLine("---TPM Status---");
			Console.WriteLine("Enabled: " + tpmInfo.isEnabled);
			Console.WriteLine("Owned: " + tpmInfo.isOwned);
			Console.WriteLine("Activated: " + tpmInfo.isActivated);
			Console.WriteLine("TakeOwnership permitted: " + tpmInfo.isOwnershipAllowed);
			Console.WriteLine("Endorsement key present: " + tpmInfo.isEndorsementKeyPairPresent);
			Console.WriteLine("SRK auth compatible: " + tpmInfo.isSrkAuthCompatible);
			if (tpmInfo.isPhysicalClearDisabled == true)
			{
				Console.WriteLine("Only device owner may clear TPM");
			}
			else
			{
				Console.WriteLine("Device owner not required to clear TPM");
			}
			if (tpmInfo.isOwnerClearDisabled)
			{
				Console.WriteLine("Only physically-present user may clear TPM, not owner");
			}
			else
			{
				Console.WriteLine("Device owner may clear TPM");
			}
			if (tpmInfo.isPhysicalPresenceHardwareEnabled == true)
			{
				Console.WriteLine("Physical presence may be set with a hardware signal.");
			}
			else
			{
				Console.WriteLine("Physical presence cannot be set with a hardware signal.");

			}

		}

		//Returns the current TPM state using the following formatted value:
		//
		//		TPM_ENABLED |  TPM_ACTIVATED |  TPM_OWNED
		//
		//If TPM enabled, 0x01, if disabled, 0x00 (The same holds for activated and owned).
		public bool getTPMState( out uint uiTPMState)
		{
			bool bStatus = false;
			// Bits are combined, for example enabled and activated but not owned gives 0x03, and
			// all three gives 0x07. Main returns this value as the exit code for /getstate.
			uiTPMState = TPM_DISABLED_AND_DEACTIVATED;

			if ( tpmInfo.isEnabled == true ) 
				uiTPMState |= TPM_ENABLED;
			if (tpmInfo.isActivated == true) 
				uiTPMState |= TPM_ACTIVATED;
			if (tpmInfo.isOwned == true) 
				uiTPMState |= TPM_OWNED;

			bStatus = true;

			return bStatus;
		}

		//This method determines how to set the TPM based on the requested operation and the current
		//TPM state.  If the request is valid and the current state determines the need for a physical
		//presence request, then PP is requested, otherwise the operation is not valid.
		public bool setTPMState()
		{
			bool bStatus = false;
			// If the TPM already matches the request, requestedOp stays TPM_NONE. It is still sent
			// to the firmware below as a successful request.
			PhysicalPresenceOps requestedOp = PhysicalPresenceOps.TPM_NONE;
			switch( uiTPMStateToSet ) {
				case (TPM_ENABLED | TPM_ACTIVATED):
					// For a request of 3: a disabled TPM gets enable-and-activate, and an enabled
					// but inactive one gets activate only.
					if (tpmInfo.isEnabled == false)
					{
						requestedOp = PhysicalPresenceOps.TPM_ENABLE_AND_ACTIVATE;
					}
					else
						if (tpmInfo.isActivated == false)
						{
							requestedOp = PhysicalPresenceOps.TPM_ACTIVATE;
						}

					bStatus = true;
					break;

				case (TPM_ENABLED):
					// For a request of 1 (enabled, not activated): a disabled TPM is enabled, and
					// an enabled and activated one is deactivated.
					if (tpmInfo.isEnabled == false)
					{
						requestedOp = PhysicalPresenceOps.TPM_ENABLE;
					}
					else
						if (tpmInfo.isActivated == true)
						{
							requestedOp = PhysicalPresenceOps.TPM_DEACTIVATE;
						}
					
					bStatus = true;
					break;

				case (TPM_ACTIVATED):
					// For a request of 2 (activated only): this is only accepted when the TPM is
					// disabled. Otherwise bStatus stays false and "Invalid state transition
					// requested." is printed.
					if (tpmInfo.isEnabled == false)
					{
						requestedOp = PhysicalPresenceOps.TPM_ACTIVATE;
						bStatus = true;
					}
					break;

				case (TPM_DISABLED_AND_DEACTIVATED):
					// For a request of 0: both are dropped when enabled and activated, otherwise
					// only disable when enabled. A TPM that is already disabled gets TPM_NONE.
					if ((tpmInfo.isEnabled == true) && (tpmInfo.isActivated == true))
					{
						requestedOp = PhysicalPresenceOps.TPM_DISABLE_AND_DEACTIVATE;
					}
					else
					{
						if (tpmInfo.isEnabled == true)
						{
							requestedOp = PhysicalPresenceOps.TPM_DISABLE;
						}
					}
					bStatus = true;
					break;

				default:
					bStatus = false;
					break;
			}

			//The associated TPM ops, as defined in the WMI provider, require a Physical
			//Presence request
			if ( true == bStatus)
			{
				uint uiRet;
				// The operation code is passed as a uint so it matches the PhysicalPresenceOps
				// values.
				object[] methodArgs = { (uint)requestedOp };
				uiRet = (uint)tpmManagementObject.InvokeMethod("SetPhysicalPresenceRequest", methodArgs);
				if (uiRet != 0) 
				{ 
					if ( false == bSilent )
					{
						Console.WriteLine("Error 0x{0:x} occurred while trying to set physical presence request.", uiRet);
					}
					bStatus = false;
				}
			}
			else
			{
				if ( false == bSilent )
				{
					Console.WriteLine("Invalid state transition requested.");
				}
			}

			return bStatus;
		}

		//This method determines if a reboot or shutdown is required after the transitioning 
		//the TPM state to a new value. It displays default, but appropriate, strings based on this value.
		public void showPhysicalPresenceTransitionRequirement()
		{
			switch (tpmInfo.physicalPresenceTransition)
			{
				case Transitions.TRANSITION_REBOOT:
					Console.WriteLine("The system must be rebooted to complete the operation");
					break;

				case Transitions.TRANSITION_SHUTDOWN:
					Console.WriteLine("The system must be shut down to complete the operation");
					break;

				case Transitions.TRANSITION_NONE:
					Console.WriteLine("No reboot or shutdown required");
					break;

				case Transitions.TRANSITION_OTHER:
					Console.WriteLine("Unknown reboot/shutdown transition required to complete the operation");
					break;
			}
			return;
		}

		//This method displays the current TPM state stored using the following formatted value:
		//
		//		TPM_ENABLED |  TPM_ACTIVATED |  TPM_OWNED
		//
		//If TPM enabled, 0x01, if disabled, 0x00 (The same holds for activated and owned).
		//
		//It is assumed that the current tpm state has already been properly captured in uiTPMState
		public void showTPMState(uint uiTPMState)
		{
			if ((uiTPMState & TPM_ENABLED) != 0)
			{
				Console.WriteLine("TPM is enabled");
			}
			else
			{
				Console.WriteLine("TPM is disabled");
			}

			if ((uiTPMState & TPM_ACTIVATED) != 0)
			{
				Console.WriteLine("TPM is activated");
			}
			else
			{
				Console.WriteLine("TPM is deactivated");
			}

			if ((uiTPMState & TPM_OWNED) != 0)
			{
				Console.WriteLine("TPM has an owner");
			}
			else
			{
				Console.WriteLine("TPM does not have an owner");
			}
		}

		//This method locates the TPM on localhost.
		public bool findTPM(out bool bTPMFound)
		{
			return Find(out bTPMFound);
		}
		#endregion

		[STAThread]
		static int Main(string[] args)
		{
			// The exit code stays -1 for any usage error, a missing TPM, a failed status read or a
			// failed set request.
			int iReturn = -1;

			CVistaTPMManagement oTPMManagement = new CVistaTPMManagement();
			bool bStatus = oTPMManagement.parseCommandLine(args);
			if (true == bStatus)
			{
				bool bFound;
				bStatus = oTPMManagement.findTPM(out bFound);
				if ((false == bStatus) || (false == bFound))
				{
					// Access to the private bSilent works here because Main is a member of the
					// same class.
					if (false == oTPMManagement.bSilent)
					{
						Console.WriteLine("No supported TPM found.");
					}
				}
				else
				{
					bStatus = oTPMManagement.getTPMStatus();

					if (false == bStatus)
					{
						if (false == oTPMManagement.bSilent)
						{
							Console.WriteLine("Error retrieving TPM status.");
						}
					}
					else
					{
						switch(oTPMManagement.requestedOperation)
						{
							case supportedOperations.SHOWINFO:
							oTPMManagement.displayTPMStatus();
							// /showinfo returns 0. It can overlap with a /getstate result of 0 or
							// a /setstate result of TRANSITION_NONE.
							iReturn = 0;
							break;

							case supportedOperations.GET_STATE:
							uint uiTPMState;
							bStatus = oTPMManagement.getTPMState(out uiTPMState);
							if (true == bStatus)
							{
								if (false == oTPMManagement.bSilent)
								{
									oTPMManagement.showTPMState(uiTPMState);
								}

								iReturn = (int)uiTPMState;
							}
							else
							{
								if (false == oTPMManagement.bSilent)
								{
									Console.WriteLine("An error occurred while retrieving the TPM state.");
								}
							}
							break;

							case supportedOperations.SET_STATE:
							bStatus = oTPMManagement.setTPMState();
							if (true == bStatus)
							{
								if (false == oTPMManagement.bSilent)
								{
									Console.WriteLine("TPM State successfully set.");
									oTPMManagement.showPhysicalPresenceTransitionRequirement();
								}

								// /setstate returns the Transitions value, 0 to 3, which shows
								// whether a restart or shutdown is needed. This value is returned
								// even when /verbose was not given.
								iReturn = (int)(oTPMManagement.tpmInfo.physicalPresenceTransition);
							}
							break;
						}
					}
				}
			}
			return iReturn;
		}
	}
}
