// Stand-in for the .NET Framework's RegistrationServices, compiled into RegHelpAssembly only where the OS is not
// Windows (Mono's RegisterAssembly throws NotImplementedException). It holds only what HelperClass calls and
// writes each class's registration into HKEY_CLASSES_ROOT as the advapi32 stand-in redirects that root.
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace System.Runtime.InteropServices
{
	internal class RegistrationServices
	{
		private static readonly UIntPtr HkeyClassesRoot = (UIntPtr)0x80000000;

		[DllImport("advapi32.dll", EntryPoint = "RegCreateKeyExW", ExactSpelling = true, CharSet = CharSet.Unicode)]
		private static extern int RegCreateKeyEx(UIntPtr key, string subkey, uint reserved, string className, uint options, uint desiredSam, uint securityAttributes, out IntPtr openedKey, out uint disposition);

		[DllImport("advapi32.dll", ExactSpelling = true)]
		private static extern int RegCloseKey(IntPtr key);

		public bool RegisterAssembly(Assembly assembly, AssemblyRegistrationFlags flags)
		{
			bool registered = false;
			foreach (Type type in assembly.GetExportedTypes())
			{
				if (!type.IsClass || type.IsAbstract || type.GetConstructor(Type.EmptyTypes) == null || !IsComVisible(type))
					continue;
				// Mono gives no GUID for a class without GuidAttribute, so one is derived from its full name.
				Guid guid = type.GUID != Guid.Empty ? type.GUID : new Guid(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(type.FullName)));
				string clsid = @"CLSID\{" + guid.ToString().ToUpper() + "}";
				using (RegistryKey key = CreateClassesRootKey(clsid))
					key.SetValue("", type.FullName);
				using (RegistryKey key = CreateClassesRootKey(clsid + @"\InprocServer32"))
				{
					key.SetValue("", "mscoree.dll");
					key.SetValue("Class", type.FullName);
					key.SetValue("Assembly", assembly.FullName);
					key.SetValue("RuntimeVersion", assembly.ImageRuntimeVersion);
					if ((flags & AssemblyRegistrationFlags.SetCodeBase) != 0)
						key.SetValue("CodeBase", assembly.CodeBase);
				}
				using (RegistryKey key = CreateClassesRootKey(clsid + @"\ProgId"))
					key.SetValue("", Marshal.GenerateProgIdForType(type));
				registered = true;
			}
			return registered;
		}

		// ComVisibleAttribute on the class counts, else the one on the assembly; without either the class is visible.
		private static bool IsComVisible(Type type)
		{
			object[] visible = type.GetCustomAttributes(typeof(ComVisibleAttribute), false);
			if (visible.Length == 0)
				visible = type.Assembly.GetCustomAttributes(typeof(ComVisibleAttribute), false);
			return visible.Length == 0 || ((ComVisibleAttribute)visible[0]).Value;
		}

		// The advapi32 stand-in creates the key where HKEY_CLASSES_ROOT is redirected now; its handle is the key's full name.
		private static RegistryKey CreateClassesRootKey(string subkey)
		{
			IntPtr handle;
			uint disposition;
			int result = RegCreateKeyEx(HkeyClassesRoot, subkey, 0, null, 0, 0, 0, out handle, out disposition);
			if (0 != result)
				throw new ComponentModel.Win32Exception(result);
			string name = Marshal.PtrToStringUni(handle);
			RegCloseKey(handle);
			foreach (RegistryKey root in new[] { Registry.ClassesRoot, Registry.CurrentUser, Registry.LocalMachine, Registry.Users })
				if (name.StartsWith(root.Name + @"\"))
					return root.CreateSubKey(name.Substring(root.Name.Length + 1));
			throw new ArgumentException(name);
		}
	}
}
