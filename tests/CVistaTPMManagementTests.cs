/*
 * Runs the selritia program in process against a TPM described by a temporary Name=value file,
 * then checks its exit code, its console text and the file afterwards. Each test calls Run, which
 * rewrites the file from Tpm's text, points TPM_STATE_FILE at it, sends Console output into a
 * buffer and calls the program's entry point by reflection. Assertions read sOutput and the file
 * only after Run returns, and Dispose deletes the file.
 */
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
		/// <summary>
		/// GetTempFileName creates an empty file, but Run deletes it and writes it again, so each
		/// run sees only the text it was given.
		/// </summary>
		private readonly string sTpmFile = Path.GetTempFileName();
		private string sOutput;

		//An Infineon TPM 1.2, not owned, that wants a reboot after a physical presence request
		private static string Tpm(bool bEnabled, bool bActivated)
		{
			// The bools join as True or False, which the property indexer's bool.TryParse reads
			// back as booleans, and InvokeMethod hands GetPhysicalPresenceTransition's 2 back
			// through args[0].
			return "SpecVersion=1.2, 2, 3\nManufacturerVersion=3.17\nManufacturerVersionInfo=SLB 9635\n"
				+ "ManufacturerId=1229346816\nPhysicalPresenceVersionInfo=1.2\nIsOwned=false\n"
				+ "IsEnabled=" + bEnabled + "\nIsActivated=" + bActivated + "\nGetPhysicalPresenceTransition=2\n";
		}

		//Runs selritia as a user would, on this test's TPM file (none where sTpm is null).
		private int Run(string sTpm, params string[] args)
		{
			// Deleting first means a null sTpm leaves no file, so the searcher's File.Exists check
			// finds no TPM instance.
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
				// The args array is wrapped so that it becomes Main's single string[] parameter,
				// and the cast expects Main to return an int.
				return (int)Assembly.Load("selritia").EntryPoint.Invoke(null, new object[] { args });
			}
			finally
			{
				// Restoring Console in finally keeps a throwing entry point from leaving later
				// tests writing into this run's StringWriter.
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
			// WriteAllLines ends every line with Environment.NewLine, so this matches the whole
			// request value, not only its start.
			Assert.Contains("PhysicalPresenceRequest=3" + Environment.NewLine, File.ReadAllText(sTpmFile));
		}

		[Fact]
		public void BadSwitchPrintsTheUsage()
		{
			Assert.Equal(-1, Run(Tpm(true, false), "/bogus"));
			Assert.StartsWith("Usage: selritia", sOutput);
		}

		//sRequest is the PhysicalPresenceRequest line's operation, or null for an invalid transition
		[Theory]
		[InlineData("/setstate:3", false, false, "6")]
		[InlineData("/setstate:3", true, false, "3")]
		[InlineData("/setstate:3", true, true, "0")]
		[InlineData("/setstate:1", false, false, "1")]
		[InlineData("/setstate:1", true, true, "4")]
		[InlineData("/setstate:2", false, false, "3")]
		[InlineData("/setstate:2", true, false, null)]
		[InlineData("/setstate:0", true, true, "7")]
		[InlineData("/setstate:0", true, false, "2")]
		public void SetStateRequestsTheOperationTheCurrentStateNeeds(string sSwitch, bool bEnabled, bool bActivated, string sRequest)
		{
			int iReturn = Run(Tpm(bEnabled, bActivated), sSwitch);
			string sTpm = File.ReadAllText(sTpmFile);

			if (sRequest == null)
			{
				Assert.Equal(-1, iReturn);
				Assert.DoesNotContain("PhysicalPresenceRequest", sTpm);
			}
			else
			{
				Assert.Equal(2, iReturn);
				Assert.Contains("PhysicalPresenceRequest=" + sRequest + Environment.NewLine, sTpm);
			}
		}

		[Theory]
		[InlineData("/showinfo /getstate")]
		[InlineData("/setstate:37")]
		public void RejectedCommandLinesPrintTheUsage(string sCommandLine)
		{
			// Splitting on spaces turns the first case into two separate switches.
			Assert.Equal(-1, Run(Tpm(true, false), sCommandLine.Split(' ')));
			Assert.StartsWith("Usage: selritia", sOutput);
		}

		[Fact]
		public void MissingTpmOrStatusFails()
		{
			Assert.Equal(-1, Run(null, "/showinfo"));
			Assert.Equal("No supported TPM found." + Environment.NewLine, sOutput);

			// This Replace only removes the line because Tpm writes IsEnabled=True followed by a
			// newline, and without the line the IsEnabled indexer returns null.
			Assert.Equal(-1, Run(Tpm(true, false).Replace("IsEnabled=True\n", ""), "/showinfo"));
			Assert.Equal("Error retrieving TPM status." + Environment.NewLine, sOutput);
		}
	}
}
