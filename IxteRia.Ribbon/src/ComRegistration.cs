/*
 * Writes and deletes per-user COM class registrations under the current user's Software\Classes,
 * so a managed type can be created through COM without machine-wide registration.
 * RegisterTypeForCOM derives a ProgID from the type and uses the given CLSID or a fresh braced
 * GUID. It then writes ProgID-to-CLSID, CLSID-to-ProgID and InprocServer32 entries that name the
 * assembly and class. UnregisterTypeForCOM deletes both key trees again for the same type and
 * CLSID. The registry view follows the process bitness, so the entries land in the view this
 * process reads.
 */
using Microsoft.Win32;
using System;
using System.Linq;

namespace IxteRia.Ribbon
{
	/// <summary>
	/// Utility class to dynamically register for COM.
	/// idea by https://stackoverflow.com/questions/5153861/register-net-remotingservices-as-a-coms-dynamically-at-runtime
	/// </summary>
	public class ComRegistration
	{
		public static string RegisterTypeForCOM(Type t, string clsIdOptional = "")
		{
			string progId = GetProgId(t);
			// An empty or omitted clsIdOptional gets a new GUID, so each such call registers under
			// a different CLSID, and the caller must keep the returned value to unregister it
			// later.
			string clsId = clsIdOptional;
			if (string.IsNullOrEmpty(clsId))
				clsId = GetClsId();

			RegistryKey HKCU = null;
			if (Environment.Is64BitProcess)
			{
				HKCU = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
			}
			else
			{
				HKCU = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32);
			}

			using var progIdKey = HKCU.CreateSubKey(string.Format("Software\\Classes\\{0}\\CLSID", progId));
			progIdKey.SetValue("", clsId, RegistryValueKind.String);

			using RegistryKey clsIdKey = HKCU.CreateSubKey(string.Format("Software\\Classes\\CLSID\\{0}\\ProgID", clsId));
			clsIdKey.SetValue("", progId, RegistryValueKind.String);

			using RegistryKey inProcServer32 = HKCU.CreateSubKey(string.Format("Software\\Classes\\CLSID\\{0}\\InprocServer32", clsId));
			// The default value points at mscoree.dll, while Assembly and Class name the managed
			// type to load in its place.
			inProcServer32.SetValue("", "mscoree.dll", RegistryValueKind.String);
			inProcServer32.SetValue("Assembly", t.Assembly.FullName, RegistryValueKind.String);
			inProcServer32.SetValue("Class", t.FullName, RegistryValueKind.String);
			inProcServer32.SetValue("RuntimeVersion", "v4.0.30319", RegistryValueKind.String);
			inProcServer32.SetValue("ThreadingModel", "Both", RegistryValueKind.String);

			// Only the existence of the category key matters, so it is created empty and closed at
			// once.
			HKCU.CreateSubKey(string.Format("Software\\Classes\\CLSID\\{0}\\Implemented Categories\\{{62C8FE65-4EBB-45e7-B440-6E39B2CDBF29}}", clsId)).Close();

			return clsId;
		}

		public static void UnregisterTypeForCOM(Type t, string clsId)
		{
			string progId = GetProgId(t);

			RegistryKey HKCU = null;
			if (Environment.Is64BitProcess)
			{
				HKCU = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
			}
			else
			{
				HKCU = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32);
			}

			HKCU.DeleteSubKeyTree(string.Format("Software\\Classes\\{0}", progId));
			HKCU.DeleteSubKeyTree(string.Format("Software\\Classes\\CLSID\\{0}", clsId));
		}

		public static string GetProgId(Type t)
		{
			string typeName = t.FullName;
			string assemblyVersion = t.Assembly.GetName().Version.ToString();
			byte[] publicKeyToken = t.Assembly.GetName().GetPublicKeyToken();
			string[] tokenHexDigits = new string[publicKeyToken.Length];
			for (int i = 0; i < publicKeyToken.Length; i++)
			{
				tokenHexDigits[i] = string.Format("{0:x2}", publicKeyToken[i]);
			}
			return string.Format("{0}.{1}.{2}",
			typeName, assemblyVersion, string.Concat(tokenHexDigits));
		}

		private static string GetClsId()
		{
			// Guid.ToString() gives the hyphenated form without braces, so the doubled braces in
			// the format wrap it in { and }.
			return string.Format("{{{0}}}", Guid.NewGuid().ToString());
		}

	}
}
