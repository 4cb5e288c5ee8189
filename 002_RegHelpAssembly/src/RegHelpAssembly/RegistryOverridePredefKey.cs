/*
 * Redirects the process's four predefined registry roots to subkeys of
 * SOFTWARE\<vendor>\<program>\Temp\<process id> under HKEY_CURRENT_USER, and restores the default
 * roots on Close or Dispose. The constructor first deletes any leftover tree at that path. Then,
 * for each root, it creates the root's target subkey and points the root at it through
 * RegOverridePredefKey. The nested class wraps the three Win32 calls and turns any nonzero status
 * into an exception. Registry writes made between construction and disposal, such as COM
 * registration, land in that temporary tree.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace RegHelpAssembly
{
	public sealed class RegistryOverridePredefKey : IDisposable
	{
		private static readonly int majorOSVersion = System.Environment.OSVersion.Version.Major;
		private sealed class NativeMethods
		{
			internal static readonly UIntPtr HkeyClassesRoot = (UIntPtr)0x80000000;
			internal static readonly UIntPtr HkeyCurrentUser = (UIntPtr)0x80000001;
			internal static readonly UIntPtr HkeyLocalMachine = (UIntPtr)0x80000002;
			internal static readonly UIntPtr HkeyUsers = (UIntPtr)0x80000003;

			private const uint GenericRead = 0x80000000;
			private const uint GenericWrite = 0x40000000;
			private const uint GenericExecute = 0x20000000;
			private const uint GenericAll = 0x10000000;
			private const uint StandardRightsAll = 0x001F0000;

			/// <param name="disposition">
			/// If the subkey already exists, REG_OPENED_EXISTING_KEY
			/// If the subkey is new, REG_CREATED_NEW_KEY
			/// </param>
			[DllImport("advapi32.dll", EntryPoint = "RegCreateKeyExW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
			private static extern int RegCreateKeyEx(UIntPtr key, string subkey, uint reserved, string className, uint options, uint desiredSam, uint securityAttributes, out IntPtr openedKey, out uint disposition);

			[DllImport("advapi32.dll", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
			private static extern int RegCloseKey(IntPtr key);

			[DllImport("advapi32.dll", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
			private static extern int RegOverridePredefKey(UIntPtr key, IntPtr newKey);

			internal static IntPtr OpenRegistryKey(UIntPtr key, string path)
			{
				IntPtr h = IntPtr.Zero;
				uint disposition = 0;
				uint samDesired = GenericRead | GenericWrite | GenericExecute | GenericAll | StandardRightsAll;

				int result = RegCreateKeyEx(key, path, 0, null, 0, samDesired, 0, out h, out disposition);
				if (0 != result)
				{
					// When this is raised under Program, the plain Exception's HRESULT does not
					// match the duplicate-name code, so the exit code becomes -5.
					throw new Exception();
				}

				return h;
			}

			internal static void CloseRegistryKey(IntPtr key)
			{
				int result = RegCloseKey(key);
				if (0 != result)
				{
					throw new Exception();
				}
			}

			internal static void OverrideRegistryKey(UIntPtr key, IntPtr newKey)
			{
				int result = RegOverridePredefKey(key, newKey);
				if (0 != result)
				{
					throw new Exception();
				}
			}

		}
		private const string HKCRPathInHKLM = @"Software\Classes";

		/// <summary>
		/// The temporary tree lives under HKEY_CURRENT_USER; these two fields hold the managed and
		/// native handles for that root.
		/// </summary>
		RegistryKey regKeyToOverride = Registry.CurrentUser;
		UIntPtr regRootToOverride = NativeMethods.HkeyCurrentUser;
		private string remappedPath;

		/// <summary>
		/// If remap is true, routes any further registry access on HKEY_CLASSES_ROOT,
		/// HKEY_CURRENT_USER, HKEY_USERS and HKEY_LOCAL_MACHINE to subkeys of
		/// SOFTWARE\Hersteller\Programmname\Temp\ProcessID in HKEY_CURRENT_USER
		/// </summary>
		/// <param name="remap">the keys are remapped only if true (does nothing otherwise)</param>
		/// <param name="m_Hersteller">the manufacturer part of the remapped path</param>
		/// <param name="m_Programmname">the program part of the remapped path</param>
		/// <param name="m_ProcessID">the process part of the remapped path</param>
		public RegistryOverridePredefKey(bool remap, string m_Hersteller, string m_Programmname, string m_ProcessID)
		{
			if (remap)
			{
				// create the virtual root key
				remappedPath = @"SOFTWARE\" + m_Hersteller + @"\" + m_Programmname + @"\Temp\" + m_ProcessID;
				// Clears leftovers from an earlier run with the same path, so the remapped roots
				// start empty.
				RemovePredefKeys();
				if (majorOSVersion < 6)
				{
					// Registry.ClassesRoot.Name is HKEY_CLASSES_ROOT, so each root is mapped to a
					// subkey named after itself under remappedPath.
					AddPredefKeys(NativeMethods.HkeyClassesRoot, remappedPath + "\\\\" + Registry.ClassesRoot.Name);
					AddPredefKeys(NativeMethods.HkeyCurrentUser, remappedPath + "\\\\" + Registry.CurrentUser.Name);
					AddPredefKeys(NativeMethods.HkeyUsers, remappedPath + "\\\\" + Registry.Users.Name);
					AddPredefKeys(NativeMethods.HkeyLocalMachine, remappedPath + "\\\\" + Registry.LocalMachine.Name);
				}
				else
				{
					// HKEY_CURRENT_USER is overridden last here, so every target key is created
					// below the real HKEY_CURRENT_USER; in the branch above, the keys added after
					// it are opened through the already redirected root.
					AddPredefKeys(NativeMethods.HkeyClassesRoot, remappedPath + "\\\\" + Registry.ClassesRoot.Name);
					AddPredefKeys(NativeMethods.HkeyLocalMachine, remappedPath + "\\\\" + Registry.LocalMachine.Name);
					AddPredefKeys(NativeMethods.HkeyUsers, remappedPath + "\\\\" + Registry.Users.Name);
					AddPredefKeys(NativeMethods.HkeyCurrentUser, remappedPath + "\\\\" + Registry.CurrentUser.Name);
				}
			}
		}

		// Delete any possible existing SOFTWARE\<Hersteller>\<Programmname>\Temp\<ProcessID>
		void RemovePredefKeys()
		{
			try
			{
				// DeleteSubKeyTree throws ArgumentException when the tree does not exist, which is
				// the normal first-run case and is ignored.
				regKeyToOverride.DeleteSubKeyTree(remappedPath);
			}
			catch (ArgumentException)
			{
			}
		}

		void AddPredefKeys(UIntPtr registryKey, string remappedPath)
		{
			IntPtr hOrigin = IntPtr.Zero;

			try
			{
				hOrigin = NativeMethods.OpenRegistryKey(regRootToOverride, remappedPath);
				// The override keeps its own reference to the key, so the handle opened here is
				// closed in finally; if opening fails, hOrigin stays zero and nothing is closed.
				NativeMethods.OverrideRegistryKey(registryKey, hOrigin);
			}
			finally
			{
				if (IntPtr.Zero != hOrigin)
				{
					NativeMethods.CloseRegistryKey(hOrigin);
				}
			}
		}

		public void Close()
		{
			// Passing a zero handle restores the default mapping of each root. The temporary tree
			// itself is not deleted; it stays until a later constructor with the same path removes
			// it.
			if (majorOSVersion < 6)
			{
				NativeMethods.OverrideRegistryKey(NativeMethods.HkeyLocalMachine, IntPtr.Zero);
				NativeMethods.OverrideRegistryKey(NativeMethods.HkeyClassesRoot, IntPtr.Zero);
				NativeMethods.OverrideRegistryKey(NativeMethods.HkeyCurrentUser, IntPtr.Zero);
				NativeMethods.OverrideRegistryKey(NativeMethods.HkeyUsers, IntPtr.Zero);
			}
			else
			{
				NativeMethods.OverrideRegistryKey(NativeMethods.HkeyCurrentUser, IntPtr.Zero);
				NativeMethods.OverrideRegistryKey(NativeMethods.HkeyClassesRoot, IntPtr.Zero);
				NativeMethods.OverrideRegistryKey(NativeMethods.HkeyLocalMachine, IntPtr.Zero);
				NativeMethods.OverrideRegistryKey(NativeMethods.HkeyUsers, IntPtr.Zero);
			}
		}

		/// <summary>
		/// Lets a using block restore the roots when it exits, including when an exception is
		/// thrown.
		/// </summary>
		public void Dispose()
		{
			Close();
		}
	}
}
