using System;
using System.IO;
using System.Reflection;
using Xunit;

//Every test sets TPM_STATE_FILE and Console's output, which the whole process shares.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace selritia.Tests
{
	public class CVistaTPMManagementTests : IDisposable
	{
		private readonly string sTpmFile = Path.GetTempFileName();
		private string sOutput;

		//An Infineon TPM 1.2, not owned, that wants a reboot after a physical presence request
		private static string Tpm(bool bEnabled, bool bActivated)
		{
			return "SpecVersion=1.2, 2, 3\nManufacturerVersion=3.17\nManufacturerVersionInfo=SLB 9635\n"
				+ "ManufacturerId=1229346816\nPhysicalPresenceVersionInfo=1.2\nIsOwned=false\n"
				+ "IsEnabled=" + bEnabled + "\nIsActivated=" + bActivated + "\nGetPhysicalPresenceTransition=2\n";
		}

		//Runs selritia as a user would, on this test's TPM file (none where sTpm is null).
		private int Run(string sTpm, params string[] args)
		{
			File.Delete(sTpmFile);
			if (sTpm != null)
			{
				File.WriteAllText(sTpmFile, sTpm);
			}
			Environment.SetEnvironmentVariable("TPM_STATE_FILE", sTpmFile);

			TextWriter oConsole = Console.Out;
			StringWriter oOutput = new StringWriter();
			Console.SetOut(oOutput);
			try
			{
				return (int)Assembly.Load("selritia").EntryPoint.Invoke(null, new object[] { args });
			}
			finally
			{
				Console.SetOut(oConsole);
				sOutput = oOutput.ToString();
			}
		}

		public void Dispose()
		{
			File.Delete(sTpmFile);
		}

		[Fact]
		public void ShowInfoPrintsTheTpmInfoAndStatus()
		{
			Assert.Equal(0, Run(Tpm(true, false), "/showinfo"));
			Assert.Contains("---TPM Info---", sOutput);
			Assert.Contains("Manufacturer ID: Infineon", sOutput);
			Assert.Contains("---TPM Status---", sOutput);
			Assert.Contains("Enabled: True", sOutput);
		}

		[Fact]
		public void GetStateReturnsTheStateBits()
		{
			Assert.Equal(1, Run(Tpm(true, false), "/getstate", "/verbose"));
			Assert.Contains("TPM is enabled", sOutput);
			Assert.Contains("TPM is deactivated", sOutput);
			Assert.Contains("TPM does not have an owner", sOutput);
		}

		[Fact]
		public void SetStateRequestsActivationAndReturnsTheTransition()
		{
			Assert.Equal(2, Run(Tpm(true, false), "/setstate:3", "/verbose"));
			Assert.Contains("TPM State successfully set.", sOutput);
			Assert.Contains("The system must be rebooted to complete the operation", sOutput);
			Assert.Contains("PhysicalPresenceRequest=3" + Environment.NewLine, File.ReadAllText(sTpmFile));
		}

		[Fact]
		public void BadSwitchPrintsTheUsage()
		{
			Assert.Equal(-1, Run(Tpm(true, false), "/bogus"));
			Assert.StartsWith("Usage: selritia", sOutput);
		}
	}
}
