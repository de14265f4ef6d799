/*
 * Exports chosen registry branches of the current user and local machine hives to an XML
 * diagnostics file and reports progress while it does so. The constructor probes a fixed list of
 * subkeys and keeps only those that open. Initialise then walks each kept branch twice. The first
 * pass counts values and subkeys to size a progress step. The second pass builds the XML tree and
 * raises SavedSizePercentage by that step as it writes values and subkeys. Keys that cannot be
 * opened are skipped silently in both passes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Security.Permissions;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Win32;
using Omron.Evtarel.ErrorReporting.Core;
using Omron.Evtarel.ErrorReporting.Core.Properties;

namespace Omron.Evtarel.ErrorReporting.WindowsRegistry
{
	public class WindowsRegistryDiagnosticSource : BaseDiagnosticSource
	{
		public const string RootElementName = "RegistrySettings";

		private const string RegistryKeyRootElementName = "RegistryKeyRoot";

		/// <summary>
		/// Maps each probed subkey path to the hive that holds it. Only paths that opened at
		/// construction are stored, and Initialise reopens them from the hive.
		/// </summary>
		private readonly Dictionary<string, RegistryKey> registrySaveEntries;

		private readonly string[] currentUserSubKeyNames = new string[]
		{
			"SOFTWARE\\OMRON",
			"SOFTWARE\\Wow6432Node\\OMRON"
		};

		/// <summary>
		/// Both lists feed one dictionary whose default comparer is case-sensitive. Because these
		/// names differ in case from the current-user list, Add does not meet a duplicate key.
		/// </summary>
		private readonly string[] localMachineSubKeyNames = new string[]
		{
			"SOFTWARE\\Omron",
			"SOFTWARE\\Wow6432Node\\Omron",
			"SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall",
			"SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall"
		};

		/// <summary>
		/// Running total of value and subkey counts over every kept branch. CountXmlNodes fills it
		/// and Initialise divides by it to size each progress step.
		/// </summary>
		private int numberOfNodes;

		private double currentPercentage;

		public override string Name
		{
			get
			{
				return Resources.DiagnosticSourceNameSysmacStudioRegistry;
			}
		}

		public override string FileName
		{
			get
			{
				return "Registry";
			}
		}

		public override string Description
		{
			get
			{
				return Resources.DiagnosticSourceDescriptionSysmacStudioRegistry;
			}
		}

		public WindowsRegistryDiagnosticSource(string diagnosticsDirectory) : base(diagnosticsDirectory, false, true)
		{
			this.registrySaveEntries = new Dictionary<string, RegistryKey>();
			foreach (string subKeyName in this.currentUserSubKeyNames)
			{
				RegistryKey registryKey = null;
				try
				{
					// The key is opened only to test that it exists and can be read. It is closed
					// at once and the hive root is stored in its place.
					registryKey = Registry.CurrentUser.OpenSubKey(subKeyName, RegistryKeyPermissionCheck.ReadSubTree);
				}
				catch (SecurityException)
				{
				}
				if (registryKey != null)
				{
					registryKey.Close();
					this.registrySaveEntries.Add(subKeyName, Registry.CurrentUser);
				}
			}
			foreach (string subKeyName in this.localMachineSubKeyNames)
			{
				RegistryKey registryKey = null;
				try
				{
					registryKey = Registry.LocalMachine.OpenSubKey(subKeyName, RegistryKeyPermissionCheck.ReadSubTree);
				}
				catch (SecurityException)
				{
				}
				if (registryKey != null)
				{
					registryKey.Close();
					this.registrySaveEntries.Add(subKeyName, Registry.LocalMachine);
				}
			}
		}

        public override void Initialise()
        {
            base.Initialise();
            // If the directory is missing, no file is written, but the source is still marked
            // loaded and complete below.
            if (Directory.Exists(base.DiagnosticsDirectory))
            {
                foreach (var entry in this.registrySaveEntries)
                {
                    RegistryKey hive = entry.Value;
                    string subKeyName = entry.Key;
                    this.CountXmlNodes(hive, subKeyName);
                }
                this.currentPercentage = 0.0;
                // Each value or subkey written advances progress by this step. For example, 40
                // counted nodes give 2.5 per node, so after 10 nodes progress is 25.
                double percentageIncrement = 100.0 / this.numberOfNodes;
                string fileName = Path.Combine(base.DiagnosticsDirectory, this.FileName + ".xml");
                // FileMode.Create replaces any earlier Registry.xml in the directory.
                using (FileStream fileStream = new FileStream(fileName, FileMode.Create))
                {
                    var document = new XDocument();
                    XElement rootElement = new XElement(RootElementName);
                    document.Add(rootElement);
                    foreach (var entry in this.registrySaveEntries)
                    {
                        RegistryKey hive = entry.Value;
                        string subKeyName = entry.Key;
                        // Each branch becomes a RegistryKeyRoot element that names the hive (for
                        // example HKEY_CURRENT_USER) and the subkey path, with Values and SubKeys
                        // children built recursively.
                        XElement keyRootElement = new XElement(RegistryKeyRootElementName);
                        keyRootElement.Add(new XAttribute("Name", hive.Name));
                        keyRootElement.Add(new XAttribute("Value", subKeyName));
                        this.AddXmlNodes(hive, keyRootElement, subKeyName, percentageIncrement);
                        rootElement.Add(keyRootElement);
                    }
                    base.WriteXmlToStream(document, fileStream);
                }
                base.FileNames.Add(new DiagnosticFileNames(this.Name, new List<string>
                {
                    fileName
                }));
            }
            base.IsLoaded = true;
            base.IsWorkInProgress = false;
            base.SavedSizePercentage = 100;
        }

		private static string GetRegistryValue(RegistryKey registryKey, string name)
		{
			object value = null;
			if (registryKey != null)
			{
				value = registryKey.GetValue(name);
			}
			if (value != null)
			{
				// Strips control characters that XML 1.0 cannot hold while keeping tab, line feed
				// and carriage return, so the text can be stored as an attribute value.
				return Regex.Replace(value.ToString(), "[\\u0000-\\u0008\\u000B\\u000C\\u000E-\\u001F]", string.Empty);
			}
			return string.Empty;
		}

		private static string GetRegistryType(RegistryKey registryKey, string name)
		{
			object valueKind = null;
			if (registryKey != null)
			{
				valueKind = registryKey.GetValueKind(name);
			}
			if (valueKind == null)
			{
				return string.Empty;
			}
			// The value kind's enum name, such as String or DWord, becomes the Type attribute.
			return valueKind.ToString();
		}

		/// <summary>
		/// Recursively adds the value count and the direct subkey count of every key under
		/// registryName to numberOfNodes. A key that cannot be opened adds nothing.
		/// </summary>
		private void CountXmlNodes(RegistryKey hive, string registryName)
		{
			RegistryKey registryKey = null;
			try
			{
				registryKey = hive.OpenSubKey(registryName, RegistryKeyPermissionCheck.ReadSubTree);
			}
			catch (SecurityException)
			{
			}
			if (registryKey == null)
			{
				return;
			}
			this.numberOfNodes += registryKey.GetValueNames().Length;
			string[] subKeyNames = registryKey.GetSubKeyNames();
			// The handle is closed before recursing and each child is reopened from the hive by
			// its full path, so no handle stays open through the recursion.
			registryKey.Close();
			if (subKeyNames.Length != 0)
			{
				this.numberOfNodes += subKeyNames.Length;
				foreach (string subKeyName in subKeyNames)
				{
					this.CountXmlNodes(hive, registryName + "\\" + subKeyName);
				}
			}
		}

		/// <summary>
		/// Writes one key's values and then, recursively, its subkeys under parentElement,
		/// advancing SavedSizePercentage by percentageIncrement for each value and each subkey
		/// written.
		/// </summary>
		private void AddXmlNodes(RegistryKey hive, XElement parentElement, string registryName, double percentageIncrement)
		{
			RegistryKey registryKey = null;
			try
			{
				registryKey = hive.OpenSubKey(registryName, RegistryKeyPermissionCheck.ReadSubTree);
			}
			catch (SecurityException)
			{
			}
			if (registryKey == null)
			{
				return;
			}
			string[] valueNames = registryKey.GetValueNames();
			// A key that holds only its default value, whose name is empty, gets no Values element
			// at all.
			if (Array.Exists(valueNames, valueName => !string.IsNullOrEmpty(valueName)))
			{
				XElement valuesElement = new XElement("Values");
				valuesElement.Add(new XAttribute("Name", registryName));
				foreach (string name in valueNames)
				{
					RegistryKey valueKey = null;
					try
					{
						valueKey = hive.OpenSubKey(registryName, RegistryKeyPermissionCheck.ReadSubTree);
					}
					catch (SecurityException)
					{
					}
					if (valueKey != null)
					{
						string registryValue = GetRegistryValue(valueKey, name);
						string registryType = GetRegistryType(valueKey, name);
						XElement valueElement = new XElement("Value");
						valueElement.Add(new XAttribute("Name", name));
						valueElement.Add(new XAttribute("Value", registryValue));
						valueElement.Add(new XAttribute("Type", registryType));
						valuesElement.Add(valueElement);
						this.currentPercentage += percentageIncrement;
						// Convert.ToInt32 rounds to the nearest integer and sends halves to the
						// even neighbour, so 2.5 shows as 2 and 7.5 as 8.
						base.SavedSizePercentage = Convert.ToInt32(this.currentPercentage);
					}
				}
				parentElement.Add(valuesElement);
			}
			// Subkey names are read before Close because the recursive calls below reopen each
			// child from the hive rather than from this handle.
			string[] subKeyNames = registryKey.GetSubKeyNames();
			registryKey.Close();
			if (subKeyNames.Length != 0)
			{
				XElement subKeysElement = new XElement("SubKeys");
				for (int j = 0; j < subKeyNames.Length; j++)
				{
					XElement keyElement = new XElement("Key");
					keyElement.Add(new XAttribute("Name", subKeyNames[j]));
					// The child path joins parent and child with a backslash, so a child X of
					// SOFTWARE\Omron is read as SOFTWARE\Omron\X.
					this.AddXmlNodes(hive, keyElement, registryName + "\\" + subKeyNames[j], percentageIncrement);
					subKeysElement.Add(keyElement);
					this.currentPercentage += percentageIncrement;
					base.SavedSizePercentage = Convert.ToInt32(this.currentPercentage);
				}
				parentElement.Add(subKeysElement);
			}
		}
	}
}
