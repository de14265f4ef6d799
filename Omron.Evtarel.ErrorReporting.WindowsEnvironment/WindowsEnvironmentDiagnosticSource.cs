/*
 * Collects a snapshot of the host machine into two XML files in the diagnostics directory and
 * registers their paths with the error-reporting base class. Initialise drives the work: it first
 * writes the environment file, then the installed-updates file. The environment file holds OS,
 * culture, browser version, CPUs, memory, process bitness, .NET Framework versions and two
 * administrator checks. Each document is built in memory and handed to WriteXmlToStream. The
 * static helpers read the registry, the current Windows identity and WMI, and turn many failures
 * into null, empty text or missing elements, so those failures leave a gap instead of stopping the
 * report.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Principal;
using System.Threading;
using System.Xml.Linq;
using Microsoft.VisualBasic.Devices;
using Microsoft.Win32;
using Omron.Evtarel.ErrorReporting.Core;
using Omron.Evtarel.ErrorReporting.Core.Properties;

namespace Omron.Evtarel.ErrorReporting.WindowsEnvironment
{
	public class WindowsEnvironmentDiagnosticSource : BaseDiagnosticSource
	{
		#region Constants

		private const string WindowsEnvironmentRootElementName = "WindowsEnvironment";
		private const string WindowsEnvironmentFileName = "WindowsEnvironment";

		private const string WindowsUpdateFileName = "WindowsUpdate";
		private const string WindowsUpdateRootElementName = "WindowsUpdate";

		private const string XmlExtension = ".xml";

		private const string LocalAdministratorsGroupSid = "S-1-5-32-544";
		#endregion

		#region Constructors

		/// <summary>
		/// No files are touched here; everything is written later by Initialise.
		/// </summary>
		public WindowsEnvironmentDiagnosticSource(
			string diagnosticsDirectory)
			: base(diagnosticsDirectory, false, true)
		{
		}

		#endregion

		#region Implement BaseDiagnosticSource

		public override string Name
		{
			get { return Resources.DiagnosticSourceNameEnvironment; }
		}

		public override string FileName
		{
			get { return "Environment"; }
		}

		public override string Description
		{
			get { return Resources.DiagnosticSourceDescriptionEnvironment; }
		}

		public override void Initialise()
		{
			base.Initialise();

			// If the diagnostics directory is missing, no files are written and FileNames gets no
			// entry, yet the source is still marked loaded at 100 percent.
			if (Directory.Exists(DiagnosticsDirectory))
			{
				string windowsEnvironmentName = CreateWindowsEnvironmentFile();
				string windowsUpdateName = CreateWindowsUpdateFile();

				// Both paths are registered together under this source's Name, environment file
				// first, then updates.
				FileNames.Add(
					new DiagnosticFileNames(
						Name,
						new List<string>
								{
									windowsEnvironmentName,
									windowsUpdateName
								}));
			}

			IsLoaded = true;
			SavedSizePercentage = 100;
			IsWorkInProgress = false;
		}

		#endregion

		#region Internal helper methods

		/// <summary>
		/// Reads the 32-bit registry view of the .NET Framework setup key and returns one text line
		/// per installed version, or an empty list if the key is missing. Keys whose names begin
		/// with "v" (any case) are version keys: one with Install = 1 is reported itself, otherwise
		/// each of its child keys with Install = 1 is reported with the child key name added.
		/// </summary>
		private static IEnumerable<string> GetDotNetVersion()
		{
			List<string> dotNetVersion = new List<string>();

			using (RegistryKey ndpKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\"))
			{
				if (ndpKey != null)
				{
					foreach (string v in ndpKey.GetSubKeyNames())
					{
						if (v.StartsWith("v", StringComparison.OrdinalIgnoreCase))
						{
							RegistryKey vKey = ndpKey.OpenSubKey(v);
							if (vKey != null)
							{
								// Missing values default to "", so the four branches below choose
								// the label from which of SP and Version are present; for example
								// v = "v3.5", SP = "1", Version = "3.5.30729" gives "v3.5
								// ServicePack 1(Ver.3.5.30729)".
								string version = vKey.GetValue("Version", "").ToString();
								string sp = vKey.GetValue("SP", "").ToString();

								// Install is compared as text, so a missing value or anything
								// other than "1" falls through to the child-key scan.
								if (vKey.GetValue("Install", "").ToString() == "1")
								{
									if (!string.IsNullOrEmpty(sp) &&
										!string.IsNullOrEmpty(version))
									{
										dotNetVersion.Add(v + " ServicePack " + sp + "(Ver." + version + ")");
									}
									else if (
										!string.IsNullOrEmpty(sp) &&
										string.IsNullOrEmpty(version))
									{
										dotNetVersion.Add(v + " ServicePack " + sp);
									}
									else if (
										string.IsNullOrEmpty(sp) &&
										!string.IsNullOrEmpty(version))
									{
										dotNetVersion.Add(v + "(Ver." + version + ")");
									}
									else
									{
										dotNetVersion.Add(v);
									}
								}
								else
								{
									foreach (string vSubKeyName in vKey.GetSubKeyNames())
									{
										RegistryKey vSubKey = vKey.OpenSubKey(vSubKeyName);
										if (vSubKey != null)
										{
											version = vSubKey.GetValue("Version", "").ToString();
											sp = vSubKey.GetValue("SP", "").ToString();

											if (vSubKey.GetValue("Install", "").ToString() == "1")
											{
												if (
													!string.IsNullOrEmpty(sp) &&
													!string.IsNullOrEmpty(version))
												{
													// Child lines put two spaces between the version key
													// and child key names, for example v = "v4", child
													// "Full", no SP, Version "4.8.1" gives "v4
													// Full(Ver.4.8.1)" via the third branch.
													dotNetVersion.Add(v + "  " + vSubKeyName + "   ServicePack " + sp + "(Ver." + version + ")");
												}
												else if (
													!string.IsNullOrEmpty(sp) &&
													string.IsNullOrEmpty(version))
												{
													dotNetVersion.Add(v + "  " + vSubKeyName + " ServicePack " + sp);
												}
												else if (
													string.IsNullOrEmpty(sp) &&
													!string.IsNullOrEmpty(version))
												{
													dotNetVersion.Add(v + "  " + vSubKeyName + "(Ver." + version + ")");
												}
												else
												{
													dotNetVersion.Add(v + "  " + vSubKeyName);
												}
											}

											// Version and child keys are opened outside a using
											// block, so they are closed explicitly here and at
											// vKey.Close.
											vSubKey.Close();
										}
									}
								}

								vKey.Close();
							}
						}
					}
				}
			}

			return dotNetVersion;
		}

		/// <summary>
		/// Prefers the svcVersion value and falls back to Version; returns null when the key is
		/// missing or the read throws one of the four caught exceptions.
		/// </summary>
		private static string GetIeVersion()
		{
			try
			{
				using (RegistryKey keyIe = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Internet Explorer"))
				{
					if (keyIe == null)
					{
						return null;
					}

					return (string)(keyIe.GetValue("svcVersion") ?? keyIe.GetValue("Version"));
				}
			}
			catch (System.Security.SecurityException)
			{
				return null;
			}
			catch (ObjectDisposedException)
			{
				return null;
			}
			catch (IOException)
			{
				return null;
			}
			catch (UnauthorizedAccessException)
			{
				return null;
			}
		}

		/// <summary>
		/// Uses Windows' Administrator role check on the current identity; any exception yields
		/// null.
		/// </summary>
		private static bool? IsRunningAsAdministrator()
		{
			try
			{
				using (var identity = WindowsIdentity.GetCurrent())
				{
					var principal = new WindowsPrincipal(identity);
					return principal.IsInRole(WindowsBuiltInRole.Administrator);
				}
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Instead of the role check, scans every claim of the current principal for the built-in
		/// Administrators SID, matching on the value whatever the claim type; any exception yields
		/// null.
		/// </summary>
		private static bool? IsAdministratorsGroup()
		{
			try
			{
				using (var identity = WindowsIdentity.GetCurrent())
				{
					var principal = new WindowsPrincipal(identity);
					return principal.Claims.Any(c => c.Value == LocalAdministratorsGroupSid);
				}
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// XAttribute rejects a null value, so a WMI property that is null becomes an empty
		/// attribute instead.
		/// </summary>
		private static XAttribute CreateWindowsUpdateXAttribute(ManagementBaseObject wmiClass, string name)
		{
			return wmiClass[name] == null ? new XAttribute(name, string.Empty) : new XAttribute(name, wmiClass[name]);
		}

		private string CreateWindowsEnvironmentFile()
		{
			// FileMode.Create replaces any file left by an earlier run.
			string fileName = Path.Combine(DiagnosticsDirectory, WindowsEnvironmentFileName + XmlExtension);

			using (var stream = new FileStream(fileName, FileMode.Create))
			{
				var xdoc = new XDocument();

				// XElement ignores null content, so a null browser version leaves an empty
				// InternetExplorer element.
				var root = new XElement(
					WindowsEnvironmentRootElementName,
					new XElement(
						"Windows",
						Environment.OSVersion),
					new XElement(
						"WindowsLanguage",
						Thread.CurrentThread.CurrentCulture),
					new XElement(
						"InternetExplorer",
						GetIeVersion()));

				// One CPU element per processor object WMI returns; a ManagementException is
				// swallowed, leaving no CPU elements or only those added before it.
				try
				{
					var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Processor");
					foreach (var item in searcher.Get())
					{
						root.Add(
							new XElement(
								"CPU",
								item["Name"]
							));
					}
				}
				catch (ManagementException)
				{
				}

				var computerInfo = new ComputerInfo();
				// Bytes are divided by 2^30 and printed with two decimals and invariant grouping:
				// 17179869184 bytes gives "16.00 GByte".
				double physicalMemoryGbyte = computerInfo.TotalPhysicalMemory / Math.Pow(2, 30);
				root.Add(
					new XElement(
						"Memory",
						physicalMemoryGbyte.ToString("n2", CultureInfo.InvariantCulture) + " GByte"));

				// Pointer size reflects the bitness of this process, not of Windows: a 32-bit
				// process on 64-bit Windows writes "32bit".
				if (IntPtr.Size == 4)
				{
					root.Add(
						new XElement(
							"BitVersion",
							"32bit"));
				}
				else
				{
					root.Add(
						new XElement(
							"BitVersion",
							"64bit"));
				}

				// An empty list still produces an empty NetFramework element.
				IEnumerable<string> dotnet = GetDotNetVersion();
				var dotnetroot = new XElement("NetFramework");
				foreach (string dotnetdata in dotnet)
				{
					dotnetroot.Add(new XElement("Version", dotnetdata));
				}

				root.Add(dotnetroot);

				// ToString on a null bool? gives "", so a failed check writes an empty element
				// rather than "True" or "False".
				root.Add(new XElement(
					"IsAdministratorsGroup",
					IsAdministratorsGroup().ToString()));

				root.Add(new XElement(
					"IsRunningAsAdministrator",
					IsRunningAsAdministrator().ToString()));

				xdoc.Add(root);

				// Written inside the using block while the stream is open; the file is closed when
				// the block ends.
				WriteXmlToStream(xdoc, stream);
			}

			return fileName;
		}

		private string CreateWindowsUpdateFile()
		{
			var fileName = Path.Combine(DiagnosticsDirectory, WindowsUpdateFileName + XmlExtension);

			using (var stream = new FileStream(fileName, FileMode.Create))
			{
				var xdoc = new XDocument();

				var root = new XElement(WindowsUpdateRootElementName);

				try
				{
					// Each hotfix from Win32_QuickFixEngineering becomes an Update element
					// carrying the same eleven attributes.
					var scope = new ManagementScope("root/cimv2");
					var query = new WqlObjectQuery("Select * from Win32_QuickFixEngineering");
					var searcher = new ManagementObjectSearcher(scope, query);

					foreach (var item in searcher.Get())
					{
						var child = new XElement("Update");
						child.Add(CreateWindowsUpdateXAttribute(item, "Caption"));
						child.Add(CreateWindowsUpdateXAttribute(item, "CSName"));
						child.Add(CreateWindowsUpdateXAttribute(item, "Description"));
						child.Add(CreateWindowsUpdateXAttribute(item, "FixComments"));
						child.Add(CreateWindowsUpdateXAttribute(item, "HotFixID"));
						child.Add(CreateWindowsUpdateXAttribute(item, "InstallDate"));
						child.Add(CreateWindowsUpdateXAttribute(item, "InstalledBy"));
						child.Add(CreateWindowsUpdateXAttribute(item, "InstalledOn"));
						child.Add(CreateWindowsUpdateXAttribute(item, "Name"));
						child.Add(CreateWindowsUpdateXAttribute(item, "ServicePackInEffect"));
						child.Add(CreateWindowsUpdateXAttribute(item, "Status"));

						root.Add(child);
					}
				}
				catch (ManagementException)
				{
				}

				// If the WMI query fails, updates collected so far are kept and the file is still
				// written, possibly with an empty root.
				xdoc.Add(root);

				WriteXmlToStream(xdoc, stream);
			}

			return fileName;
		}
		#endregion
	}
}
