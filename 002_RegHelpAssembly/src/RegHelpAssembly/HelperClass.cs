/*
 * Registers a .NET assembly for COM while the process's registry roots are redirected into a
 * temporary per-process key. The assembly is loaded reflection-only to print its runtime version,
 * then loaded for execution and registered inside a using block, so the redirection is undone even
 * when registration throws. Exceptions are not caught here; they reach Program, which maps them to
 * exit codes.
 */
using System;
using System.Reflection;
using System.IO;
using System.Runtime.InteropServices;

namespace RegHelpAssembly
{
    /*  
     * FASSPR_REGISTER_COMA_HELPER:
     * -5		Fehler tritt auf
     * -10		Registrierung ist fehlgeschlagen(S_E_DUPLNAME)
     * 10		Neuanmeldung wird benötigt
     * 0			Seite in der Registry ist erfolgreich eingetragen worden
     */
    public class HelperClass
    {
        public HelperClass() {}

        public int RegisterAssembly(String szAssemblyPath, string m_Hersteller, string m_Programmname, string m_ProcessID)
        {
            Directory.SetCurrentDirectory(Path.GetDirectoryName(szAssemblyPath));

            RegistrationServices RegisterService = new RegistrationServices();

            Assembly asmb = Assembly.ReflectionOnlyLoadFrom(szAssemblyPath);
            Console.WriteLine("CLR version of 1st Assembly " + asmb.ImageRuntimeVersion);

            Assembly TmpAsmb = Assembly.LoadFrom(szAssemblyPath);

            // Forces type loading, so a missing dependency throws before any registry key is
            // remapped.
            TmpAsmb.GetExportedTypes();

            using (RegistryOverridePredefKey keyMap = new RegistryOverridePredefKey(true, m_Hersteller, m_Programmname, m_ProcessID))
            {
                // True when at least one type was registered, which makes the result 10 instead of
                // 0.
                if (RegisterService.RegisterAssembly(TmpAsmb, AssemblyRegistrationFlags.SetCodeBase))
                {
                    return 10; // Neuanmeldung nötig
                }
            }
            return 0;
        }
    }
}
