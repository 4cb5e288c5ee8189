using System;
using System.IO;
using System.Xml;
using Microsoft.Build.Evaluation;
using Microsoft.Build.Execution;
using Microsoft.Build.Framework;
using System.Collections.Generic;
using Microsoft.Build.Locator;

namespace ReadVSProject
{
    class Program
    {
        private static bool BuildProject(string projectPath, string xmlpath)
        {
            ProjectCollection pc = new ProjectCollection();
            bool buildSucceeded = false;

            Project proj = pc.LoadProject(projectPath);

            if(proj == null)
            {
                return false;
            }
            XmlDocument wellform_doc = new XmlDocument();

            XmlNode wellform_decl = wellform_doc.CreateXmlDeclaration("1.0", "UTF-8", null);
            wellform_doc.AppendChild(wellform_decl);

            XmlNode wellform_root = wellform_doc.CreateElement("ImportFile");
            XmlAttribute wellform_attr = wellform_doc.CreateAttribute("Name");
            wellform_attr.Value = proj.GetPropertyValue("ProjectName");
            wellform_root.Attributes.Append(wellform_attr);

            wellform_attr = wellform_doc.CreateAttribute("Exe");
            wellform_attr.Value = proj.GetPropertyValue("TargetFileName");
            wellform_root.Attributes.Append(wellform_attr);

            wellform_doc.AppendChild(wellform_root);

            string ConfigStr;
            // Configuration names are the values that appear in conditions on Configuration. With
            // none, the file holds only the ImportFile root.
            List<string> configs;
            if (!proj.ConditionedProperties.TryGetValue("Configuration", out configs))
                configs = new List<string>();
            int configCount = configs.Count;
            int outputCount = 0;
            string [] ConfigArray = configs.ToArray();
            for(int i=0; i<configCount; i++)
            {
                // The counter is reset per configuration so the fallback decision belongs to this
                // configuration alone.
                outputCount = 0;
                // Setting Configuration re-evaluates the project, so the metadata and OutDir read
                // below reflect this configuration and not the previous one.
                proj.SetProperty("Configuration", ConfigArray[i]);
                proj.Build("");    // build项目

                XmlNode wellform_element = wellform_doc.CreateElement("Config");
                XmlAttribute wellform_attribute = wellform_doc.CreateAttribute("Name");
                wellform_attribute.Value = ConfigArray[i];
                wellform_element.Attributes.Append(wellform_attribute);
                wellform_root.AppendChild(wellform_element);

                if(proj.AllEvaluatedItemDefinitionMetadata.Count>0)
                {
                    foreach (ProjectMetadata pro in proj.AllEvaluatedItemDefinitionMetadata)
                    {
                        XmlNode wellform_element_out = wellform_doc.CreateElement("Output");
                        XmlAttribute wellform_attribute_out = wellform_doc.CreateAttribute("Path");

                        // Only the OutputFile metadata of the Link item definition counts as the
                        // output path; all other item definition metadata is skipped.
                        if (pro.Name == "OutputFile" && pro.ItemType == "Link")
                        {
                            ConfigStr = pro.EvaluatedValue;
                            // A value starting with "." is taken as relative to the project file's
                            // folder. For a project at C:\p\a.vcxproj and "./Debug/a.exe", the
                            // result is "C:\p\.\Debug\a.exe".
                            if (ConfigStr.StartsWith("."))
                            {
                                ConfigStr = Path.GetDirectoryName(projectPath);
                                ConfigStr = Path.Combine(ConfigStr, pro.EvaluatedValue);
                                ConfigStr = ConfigStr.Replace("/", "\\");
                            }

                            wellform_attribute_out.Value = ConfigStr;
                            wellform_element_out.Attributes.Append(wellform_attribute_out);
                            wellform_element.AppendChild(wellform_element_out);
                            outputCount++;
                        }
                    }
                }
                // Fallback when no Link OutputFile was found: the path is built from the project
                // directory, OutDir and TargetFileName.
                if((proj.AllEvaluatedItemDefinitionMetadata.Count==0)  || outputCount == 0)
                {
                    XmlNode wellform_element_out = wellform_doc.CreateElement("Output");
                    XmlAttribute wellform_attribute_out = wellform_doc.CreateAttribute("Path");
                    ConfigStr = proj.DirectoryPath;
                    ConfigStr = Path.Combine(ConfigStr, proj.GetPropertyValue("OutDir"));
                    ConfigStr = Path.Combine(ConfigStr, proj.GetPropertyValue("TargetFileName"));
                    wellform_attribute_out.Value =ConfigStr;
                    wellform_element_out.Attributes.Append(wellform_attribute_out);
                    wellform_element.AppendChild(wellform_element_out);
                }
            }
            wellform_doc.Save(xmlpath);
            return buildSucceeded;
        }
        static int Main(string[] args)
        {
            MSBuildLocator.RegisterDefaults();
            string projectPath = "";
            string xmlfilepath = "";

            // At least two option and value pairs are required, -project and -xmlfile, each
            // prefixed by '-' or '/'.
            if (args.Length < 4)
                return 9;   // 9表示参数缺少或无效

            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                if (arg.Length > 0 && ('-' == arg[0] || '/' == arg[0]))
                {
                    string opt = arg.Substring(1);

                    if ("project" == opt && i + 1 < args.Length)
                        projectPath = args[i + 1];
                    if ("xmlfile" == opt && i + 1 < args.Length)
                        xmlfilepath = args[i + 1];
                }

            }
            // An empty or unset project path also fails this check and yields 10.
            if (!File.Exists(projectPath))
                return 10;  // 10表示不存在项目文件文件。

            try
            {
                BuildProject(projectPath, xmlfilepath);
                // Returns 1 whenever BuildProject finishes without throwing.
                return 1;
            }
            catch (Exception)
            {
                return 11; // 11表示读取文件失败
            }
        }
    }
}
