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
			string p_obj_NamespaceDotClassname = GetProgId(t);
			string p_str_NewClsId = clsIdOptional;
			if (string.IsNullOrEmpty(p_str_NewClsId))
				p_str_NewClsId = GetClsId();

			RegistryKey HKCU = null;
			if (Environment.Is64BitProcess)
			{
				HKCU = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
			}
			else
			{
				HKCU = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32);
			}

			using var progIdKey = HKCU.CreateSubKey(string.Format("Software\\Classes\\{0}\\CLSID", p_obj_NamespaceDotClassname));
			progIdKey.SetValue("", p_str_NewClsId, RegistryValueKind.String);

			using RegistryKey clsIdKey = HKCU.CreateSubKey(string.Format("Software\\Classes\\CLSID\\{0}\\ProgID", p_str_NewClsId));
			clsIdKey.SetValue("", p_obj_NamespaceDotClassname, RegistryValueKind.String);

			using RegistryKey inProcServer32 = HKCU.CreateSubKey(string.Format("Software\\Classes\\CLSID\\{0}\\InprocServer32", p_str_NewClsId));
			inProcServer32.SetValue("", "mscoree.dll", RegistryValueKind.String);
			inProcServer32.SetValue("Assembly", t.Assembly.FullName, RegistryValueKind.String);
			inProcServer32.SetValue("Class", t.FullName, RegistryValueKind.String);
			inProcServer32.SetValue("RuntimeVersion", "v4.0.30319", RegistryValueKind.String);
			inProcServer32.SetValue("ThreadingModel", "Both", RegistryValueKind.String);

			HKCU.CreateSubKey(string.Format("Software\\Classes\\CLSID\\{0}\\Implemented Categories\\{{62C8FE65-4EBB-45e7-B440-6E39B2CDBF29}}", p_str_NewClsId)).Close();

			return p_str_NewClsId;
		}

		public static void UnregisterTypeForCOM(Type t, string clsId)
		{
			string p_obj_NamespaceDotClassname = GetProgId(t);

			RegistryKey HKCU = null;
			if (Environment.Is64BitProcess)
			{
				HKCU = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
			}
			else
			{
				HKCU = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32);
			}

			HKCU.DeleteSubKeyTree(string.Format("Software\\Classes\\{0}", p_obj_NamespaceDotClassname));
			HKCU.DeleteSubKeyTree(string.Format("Software\\Classes\\CLSID\\{0}", clsId));
		}

		public static string GetProgId(Type t)
		{
			string p_str_TypeNameSpace = t.FullName;
			string p_str_TypeAssemblyVersion = t.Assembly.GetName().Version.ToString();
			byte[] x = t.Assembly.GetName().GetPublicKeyToken();
			string[] p_l_PublicToken_ByteArrayWithHex = new string[x.Length];
			for (int z = 0; z < x.Length; z++)
			{
				p_l_PublicToken_ByteArrayWithHex[z] = string.Format("{0:x2}", x[z]);
			}
			return string.Format("{0}.{1}.{2}",
			p_str_TypeNameSpace, p_str_TypeAssemblyVersion, string.Concat(p_l_PublicToken_ByteArrayWithHex));
		}

		private static string GetClsId()
		{
			return string.Format("{{{0}}}", Guid.NewGuid().ToString());
		}

	}
}
