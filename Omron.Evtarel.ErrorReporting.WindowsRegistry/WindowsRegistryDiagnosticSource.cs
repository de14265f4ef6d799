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

		private readonly Dictionary<string, RegistryKey> registrySaveEntries;

		private readonly string[] currentUserSubKeyNames = new string[]
		{
			"SOFTWARE\\OMRON",
			"SOFTWARE\\Wow6432Node\\OMRON"
		};

		private readonly string[] localMachineSubKeyNames = new string[]
		{
			"SOFTWARE\\Omron",
			"SOFTWARE\\Wow6432Node\\Omron",
			"SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall",
			"SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall"
		};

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

		/// <summary>
		/// Each candidate path is probed once here, and a SecurityException counts the same as a
		/// missing key.
		/// </summary>
		public WindowsRegistryDiagnosticSource(string diagnosticsDirectory) : base(diagnosticsDirectory, false, true)
		{
			this.registrySaveEntries = new Dictionary<string, RegistryKey>();
			string[] array = this.currentUserSubKeyNames;
			foreach (string text in array)
			{
				RegistryKey registryKey = null;
				try
				{
					registryKey = Registry.CurrentUser.OpenSubKey(text, RegistryKeyPermissionCheck.ReadSubTree);
				}
				catch (SecurityException)
				{
				}
				if (registryKey != null)
				{
					registryKey.Close();
					// The dictionary maps a subkey path to the hive it lives under. Only paths
					// that opened are stored, so the later passes skip absent or forbidden keys.
					this.registrySaveEntries.Add(text, Registry.CurrentUser);
				}
			}
			array = this.localMachineSubKeyNames;
			foreach (string text2 in array)
			{
				RegistryKey registryKey2 = null;
				try
				{
					registryKey2 = Registry.LocalMachine.OpenSubKey(text2, RegistryKeyPermissionCheck.ReadSubTree);
				}
				catch (SecurityException)
				{
				}
				if (registryKey2 != null)
				{
					registryKey2.Close();
					this.registrySaveEntries.Add(text2, Registry.LocalMachine);
				}
			}
		}

        public override void Initialise()
        {
            base.Initialise();
            // With no diagnostics directory, nothing is written, but the source is still marked
            // loaded and complete.
            if (Directory.Exists(base.DiagnosticsDirectory))
            {
                foreach (var current in this.registrySaveEntries)
                {
                    RegistryKey value = current.Value;
                    string key = current.Key;
                    this.CountXmlNodes(value, key);
                }
                this.currentPercentage = 0.0;
                // The count covers every value and subkey under all roots, and AddXmlNodes adds
                // this increment once per written value and subkey, so progress ends near 100. If
                // nothing is countable, numberOfNodes is zero and the increment is positive
                // infinity, but no increments are then applied.
                double percentageIncrement = 100.0 / (double)this.numberOfNodes;
                string text = Path.Combine(base.DiagnosticsDirectory, this.FileName + ".xml");
                // FileMode.Create truncates any earlier Registry.xml from a previous run.
                using (FileStream fileStream = new FileStream(text, FileMode.Create))
                {
                    var xDocument = new XDocument();
                    XElement xElement = new XElement(RootElementName);
                    xDocument.Add(xElement);
                    foreach (var current in this.registrySaveEntries)
                    {
                        RegistryKey value = current.Value;
                        string key = current.Key;
                        XElement xElement2 = new XElement(RegistryKeyRootElementName);
                        // Name is the hive, for example HKEY_LOCAL_MACHINE, and Value is the
                        // subkey path under it.
                        xElement2.Add(new XAttribute("Name", value.Name));
                        xElement2.Add(new XAttribute("Value", key));
                        this.AddXmlNodes(value, xElement2, key, percentageIncrement);
                        xElement.Add(xElement2);
                    }
                    base.WriteXmlToStream(xDocument, fileStream);
                }
                base.FileNames.Add(new DiagnosticFileNames(this.Name, new List<string>
                {
                    text
                }));
            }
            base.IsLoaded = true;
            base.IsWorkInProgress = false;
            base.SavedSizePercentage = 100;
        }

		private static string GetRegistryValue(RegistryKey registryKey, string name)
		{
			object obj = null;
			if (registryKey != null)
			{
				obj = registryKey.GetValue(name);
			}
			if (obj != null)
			{
				// Strips the control characters that XML 1.0 does not allow, keeping tab, line
				// feed and carriage return, so that writing the document cannot fail on them.
				return Regex.Replace(obj.ToString(), "[\\u0000-\\u0008\\u000B\\u000C\\u000E-\\u001F]", string.Empty);
			}
			return string.Empty;
		}

		private static string GetRegistryType(RegistryKey registryKey, string name)
		{
			object obj = null;
			if (registryKey != null)
			{
				obj = registryKey.GetValueKind(name);
			}
			if (obj == null)
			{
				return string.Empty;
			}
			return obj.ToString();
		}

		private void CountXmlNodes(RegistryKey registryField, string registryName)
		{
			RegistryKey registryKey = null;
			try
			{
				registryKey = registryField.OpenSubKey(registryName, RegistryKeyPermissionCheck.ReadSubTree);
			}
			catch (SecurityException)
			{
			}
			if (registryKey == null)
			{
				return;
			}
			// Each value counts as one node, matching the per-value increment in AddXmlNodes.
			this.numberOfNodes += registryKey.GetValueNames().Length;
			string[] subKeyNames = registryKey.GetSubKeyNames();
			registryKey.Close();
			if (subKeyNames.Length != 0)
			{
				// Each subkey also counts as one node, since AddXmlNodes increments once after
				// each subkey's recursion.
				this.numberOfNodes += subKeyNames.Length;
				string[] array = subKeyNames;
				for (int i = 0; i < array.Length; i++)
				{
					string registryName2 = array[i];
					// Paths are built relative to the hive, so every level reopens its key from
					// the root.
					this.CountXmlNodes(registryField, registryName + "\\" + registryName2);
				}
			}
		}

		private void AddXmlNodes(RegistryKey registryField, XElement parentElement, string registryName, double percentageIncrement)
		{
			RegistryKey registryKey = null;
			try
			{
				registryKey = registryField.OpenSubKey(registryName, RegistryKeyPermissionCheck.ReadSubTree);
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
				XElement xElement = new XElement("Values");
				xElement.Add(new XAttribute("Name", registryName));
				string[] array = valueNames;
				for (int i = 0; i < array.Length; i++)
				{
					string name = array[i];
					RegistryKey registryKey2 = null;
					try
					{
						// The key is opened again for each value, and a value is written only when
						// that open succeeds.
						registryKey2 = registryField.OpenSubKey(registryName, RegistryKeyPermissionCheck.ReadSubTree);
					}
					catch (SecurityException)
					{
					}
					if (registryKey2 != null)
					{
						string registryValue = GetRegistryValue(registryKey2, name);
						string registryType = GetRegistryType(registryKey2, name);
						XElement xElement2 = new XElement("Value");
						xElement2.Add(new XAttribute("Name", name));
						xElement2.Add(new XAttribute("Value", registryValue));
						xElement2.Add(new XAttribute("Type", registryType));
						xElement.Add(xElement2);
						this.currentPercentage += percentageIncrement;
						// Rounded for display. A floating-point sum can land slightly above or
						// below 100 before Initialise sets the final value.
						base.SavedSizePercentage = Convert.ToInt32(this.currentPercentage);
					}
				}
				parentElement.Add(xElement);
			}
			string[] subKeyNames = registryKey.GetSubKeyNames();
			registryKey.Close();
			if (subKeyNames.Length != 0)
			{
				XElement xElement3 = new XElement("SubKeys");
				for (int j = 0; j < subKeyNames.Length; j++)
				{
					XElement xElement4 = new XElement("Key");
					xElement4.Add(new XAttribute("Name", subKeyNames[j]));
					this.AddXmlNodes(registryField, xElement4, registryName + "\\" + subKeyNames[j], percentageIncrement);
					xElement3.Add(xElement4);
					this.currentPercentage += percentageIncrement;
					base.SavedSizePercentage = Convert.ToInt32(this.currentPercentage);
				}
				parentElement.Add(xElement3);
			}
		}
	}
}
