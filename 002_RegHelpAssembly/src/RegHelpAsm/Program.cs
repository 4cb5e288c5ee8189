using System;
using System.Reflection;
using System.Runtime.InteropServices;
using RegHelpAssembly;
using Microsoft.Win32;

namespace RegHelpAsm
{
	class Program
	{
		/// <summary>
		/// Registriest die angebene Assembly
		/// </summary>
		/// <param name="args"> Argumente </param>
		/// <returns> Exitcode </returns>
		static int Main(String[] args)
		{
			string comPath = "";
			string vendor = "";
			string programName = "";
			#region Argumente
			string m_ProgPID = "";
			// Fewer than six arguments returns 1 before anything is parsed, since four switches
			// each need a value.
			if (args.Length >= 6)
			{
				// The last argument is never read as a switch: it could have no value.
				for (int i = 0; i < args.Length - 1; i++)
				{
					string arg = args[i];
					// Switches start with '-' or '/'; an empty argument is no switch.
					if (arg.Length > 0 && ('-' == arg[0] || '/' == arg[0]))
					{
						string param = arg.Substring(1);
						switch (param)
						{
							case "com":
								// The value is the next argument.
								comPath = args[i+1];
								break;
							case "prg":
								programName = args[i+1];
								break;
							case "man":
								vendor = args[i+1];
								break;
							case "pid":
								m_ProgPID = args[i + 1];
								break;
						}
					}
				}
				if (comPath == "" || programName == "" || vendor == "" || m_ProgPID == "")
					return 1;
			}
			else
				return 1;
			#endregion
			HelperClass helpClass = new HelperClass();
			try
			{
				// The vendor and program values are passed on as the vendor and product parts of
				// the temporary registry path.
				return helpClass.RegisterAssembly(comPath, vendor, programName, m_ProgPID);
			}
			catch (Exception e)
			{
				//S_E_DUPLNAME
				if (Marshal.GetHRForException(e) == -2146234341)
				    return -10;
				// Any other failure, including duplicate-name mismatches, is reported as -5.
				return -5;
			}
		}
	}
}
