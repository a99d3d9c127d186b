/*
 * Adds or removes a directory in the privatePath attribute of the probing element in the
 * assembly-binding section of acad.exe.config, in a folder given on the command line. Main reads
 * three arguments: "+" or "-", the plugin path, and the folder. It makes sure the folder ends in a
 * directory separator, then calls addPluginPath or removePluginPath. Both helpers load the config,
 * find the nodes with namespace-qualified XPath, edit the semicolon-separated list, and save from
 * a finally block only when the list actually changed.
 */
using System;
using System.IO;
using System.Configuration;
using System.Collections.Generic;
using System.Xml;


namespace InstallPlugInVerz
{
    class Program
    {
        static void Main(string[] args)
        {
            // mod is 1 to add and -1 to remove; any first argument other than "+" or "-" leaves it
            // at 0, so neither helper runs and the help text is printed.
            int mod = 0;
            bool resultOK = false;

            
            // Any argument count other than exactly three skips all work and falls through to the
            // help text.
            if (args.Length == 3)
            {
                if (args[0].Trim() == "+") mod = 1;
                if (args[0].Trim() == "-") mod = -1;

                if (mod != 0)
                {
                    String pluginPath = args[1].Trim();
                    String acadPath = args[2].Trim();
                    // The file name is concatenated directly onto this folder, so the separator is
                    // required; for example "C:\Acad" becomes "C:\Acad\" and the loaded file is
                    // "C:\Acad\acad.exe.config".
                    if (!acadPath.EndsWith(Path.DirectorySeparatorChar.ToString())) acadPath = acadPath + Path.DirectorySeparatorChar;

                    if (mod > 0)
                    {
                        resultOK = addPluginPath(pluginPath, acadPath);
                    }
                    else
                    {
                        resultOK = removePluginPath(pluginPath, acadPath);
                    }
                }
            }

            // Both helpers return true on every normal return, so resultOK is false only for bad
            // arguments; exceptions from loading or saving propagate out of Main without printing
            // the help.
            if(!resultOK)
            {
                System.Console.WriteLine("InstallPlugInVerz Hilfe");
                System.Console.WriteLine("InstallPlugInVerz [+/-] [pathToPlugIn] [ACAD.exe-Path]");
                System.Console.WriteLine("[+/-] required (+ install / - uninstall)");
                System.Console.WriteLine("[pathToPlugIn] required (the Path to Plugindir at ACAD.exe-Path)");
                System.Console.WriteLine("[ACAD.exe-Path] required (the Path to acad.exe - File)");
            }
        }

        /// <summary>
        /// Ensures pluginPath appears in privatePath, creating the probing element, and if needed
        /// the assemblyBinding, runtime and configuration elements. Always returns true unless an
        /// exception escapes.
        /// </summary>
        private static bool addPluginPath(String pluginPath, String acadPath)
        {
            // changed gates the save in the finally block; the early return when the path is
            // already listed leaves it false, so the file is not rewritten.
            bool changed = false;
            ConfigXmlDocument configXml = null;
            XmlNode assemblyBinding = null;
            XmlNode probingNode = null;
            XmlAttribute privatePath = null;
            XmlNamespaceManager nsMgr = null;
            string privatePathS;
            List<String> privatePathList;

            try
            {
                configXml = new ConfigXmlDocument();
                configXml.Load(acadPath + "acad.exe.config");

                nsMgr = new XmlNamespaceManager(configXml.NameTable);
                // XPath matches namespaced elements only through a prefix; without the "ab"
                // mapping, unprefixed names would match only elements that have no namespace.
                nsMgr.AddNamespace("ab", "urn:schemas-microsoft-com:asm.v1");

                // "//ab:*" returns the first element in document order anywhere in the file that
                // is in this namespace, and the code treats that element as the assemblyBinding
                // node.
                assemblyBinding = configXml.SelectSingleNode("//ab:*", nsMgr);
                if(assemblyBinding != null)
                {
                    // Because the query starts with "//", it searches the whole document, not only
                    // below assemblyBinding.
                    probingNode = assemblyBinding.SelectSingleNode("//ab:probing", nsMgr);
                    if (probingNode != null)
                    {
                        privatePath = null;

                        // Looking up a missing attribute by name yields null; the empty catch also
                        // maps any lookup exception to null, which leads to the create-attribute
                        // branch.
                        try
                        {
                            privatePath = probingNode.Attributes["privatePath"];
                        }
                        catch { }

                        if(privatePath != null)
                        {
                            privatePathS = privatePath.Value;
                            // Split always yields at least one element, so "bin;plugins" gives
                            // ["bin","plugins"] and an empty value gives [""].
                            privatePathList = new List<String>(privatePathS.Split(';'));

                            if(privatePathList != null)
                            {
                                if(privatePathList.Count > 0)
                                {
                                    for(int i = 0; i < privatePathList.Count; i++)
                                    {
                                        // The comparison ignores case and surrounding spaces, so "
                                        // MyPlugin " matches "myplugin"; on a match the method
                                        // returns without saving.
                                        if(privatePathList[i].ToLower().Trim().Equals(pluginPath.ToLower().Trim()))
                                        {
                                            return true;
                                        }
                                    }
                                }

                                // The new entry is stored trimmed and appended at the end, after
                                // the existing entries.
                                privatePathList.Add(pluginPath.Trim());
                            }
                            else
                            {
                                privatePathList = new List<String>();
                                privatePathList.Add(acadPath.Trim());
                            }

                            // Rejoins the list with semicolons. For example,
                            // ["bin","plugins","MyPlugin"] becomes "bin;plugins;MyPlugin", and an
                            // originally empty value with "X" added becomes ";X".
                            privatePathS = privatePathList[0];
                            if(privatePathList.Count > 1)
                            {
                                for(int i = 1; i < privatePathList.Count; i++)
                                {
                                    privatePathS += ";" + privatePathList[i];
                                }
                            }

                            privatePath.Value = privatePathS;
                            changed = true;
                        }
                        else
                        {
                            // A probing element without privatePath gets a new attribute holding
                            // pluginPath as given, without trimming.
                            privatePath = configXml.CreateAttribute("privatePath");
                            privatePath.Value = pluginPath;

                            probingNode.Attributes.Append(privatePath);
                            changed = true;
                        }
                    }
                    else
                    {
                        // With no probing element, one is created in the assembly-binding
                        // namespace and appended as the last child of assemblyBinding.
                        probingNode = configXml.CreateNode(XmlNodeType.Element, "probing", "urn:schemas-microsoft-com:asm.v1");
                        privatePath = configXml.CreateAttribute("privatePath");
                        privatePath.Value = pluginPath;

                        probingNode.Attributes.Append(privatePath);
                        assemblyBinding.AppendChild(probingNode);
                        changed = true;
                    }
                }
                else
                {
                    // No element in the namespace exists, so the whole assemblyBinding/probing
                    // subtree is built first and then attached under configuration/runtime.
                    assemblyBinding = configXml.CreateNode(XmlNodeType.Element, "assemblyBinding", "urn:schemas-microsoft-com:asm.v1");

                    probingNode = configXml.CreateNode(XmlNodeType.Element, "probing", "urn:schemas-microsoft-com:asm.v1");
                    privatePath = configXml.CreateAttribute("privatePath");
                    privatePath.Value = pluginPath;

                    probingNode.Attributes.Append(privatePath);
                    assemblyBinding.AppendChild(probingNode);

                    // This path is unprefixed and relative to the document, so it matches only a
                    // root configuration element and its runtime child that have no namespace.
                    XmlNode runtime = configXml.SelectSingleNode("configuration/runtime");

                    if(runtime == null)
                    {
                        // runtime is created with no namespace and filled before being attached,
                        // so it is inserted in one step.
                        runtime = configXml.CreateNode(XmlNodeType.Element, "runtime", null);
                        runtime.AppendChild(assemblyBinding);

                        XmlNode configuration = configXml.SelectSingleNode("configuration");

                        if (configuration == null)
                        {
                            configuration = configXml.CreateNode(XmlNodeType.Element, "configuration", null);
                            configuration.AppendChild(runtime);

                            // Reached only when the document has no configuration root, in which
                            // case the new element becomes the document element.
                            configXml.AppendChild(configuration);
                        }
                        else
                        {
                            configuration.AppendChild(runtime);
                        }
                    }
                    else
                    {
                        runtime.AppendChild(assemblyBinding);
                    }
                    
                    changed = true;
                }
            }
            finally
            {
                // changed is set only after each branch has finished modifying the tree, and the
                // file is overwritten in place at the same path it was loaded from.
                if(changed && configXml != null)
                {
                    configXml.Save(acadPath + "acad.exe.config");
                }
            }

            return true;
        }


        /// <summary>
        /// Removes pluginPath from privatePath. Every exit returns true, so a missing section, a
        /// missing attribute or an absent entry all count as success without touching the file.
        /// </summary>
        private static bool removePluginPath(String pluginPath, String acadPath)
        {
            bool changed = false;
            ConfigXmlDocument configXml = null;
            XmlNode assemblyBinding = null;
            XmlNode probingNode = null;
            XmlAttribute privatePath = null;
            XmlNamespaceManager nsMgr = null;
            String privatePathS;
            List<String> privatePathList;

            try
            {
                configXml = new ConfigXmlDocument();
                configXml.Load(acadPath + "acad.exe.config");

                nsMgr = new XmlNamespaceManager(configXml.NameTable);
                nsMgr.AddNamespace("ab", "urn:schemas-microsoft-com:asm.v1");

                // Uses the same lookups as addPluginPath, including the document-wide
                // "//ab:probing" search.
                assemblyBinding = configXml.SelectSingleNode("//ab:*", nsMgr);
                if (assemblyBinding != null)
                {
                    probingNode = assemblyBinding.SelectSingleNode("//ab:probing", nsMgr);
                    if (probingNode != null)
                    {
                        privatePath = null;

                        try
                        {
                            privatePath = probingNode.Attributes["privatePath"];
                        }
                        catch { }

                        if (privatePath != null)
                        {
                            privatePathS = privatePath.Value;
                            privatePathList = new List<String>(privatePathS.Split(';'));

                            if (privatePathList != null)
                            {
                                if (privatePathList.Count > 0)
                                {
                                    for (int i = 0; i < privatePathList.Count; i++)
                                    {
                                        // Matching ignores case and surrounding spaces; the loop
                                        // breaks after the first match, so only one entry is
                                        // removed even if duplicates exist.
                                        if (privatePathList[i].ToLower().Trim().Equals(pluginPath.ToLower().Trim()))
                                        {
                                            privatePathList.Remove(privatePathList[i]);
                                            changed = true;
                                            break;
                                        }
                                    }
                                    
                                    if(changed)
                                    {
                                        // Rejoins the remaining entries. For example,
                                        // "bin;MyPlugin" minus "myplugin" becomes "bin", and
                                        // removing the only entry leaves the attribute present
                                        // with an empty value.
                                        privatePathS = privatePathList.Count > 0 ? privatePathList[0] : "";
                                        if (privatePathList.Count > 1)
                                        {
                                            for (int i = 1; i < privatePathList.Count; i++)
                                            {
                                                privatePathS += ";" + privatePathList[i];
                                            }
                                        }

                                        privatePath.Value = privatePathS;
                                    }
                                    else
                                    {
                                        // The entry was not listed, so the method returns with
                                        // changed still false and the finally block does not save.
                                        return true;
                                    }
                                }
                                else
                                {
                                    return true;
                                }
                            }
                            else
                            {
                                return true;
                            }
                        }
                        else
                        {
                            return true;
                        }
                    }
                    else
                    {
                        return true;
                    }
                }
                else
                {
                    return true;
                }
            }
            finally
            {
                // Saves only when an entry was actually removed, writing back to the same
                // acad.exe.config path.
                if (changed && configXml != null)
                {
                    configXml.Save(acadPath + "acad.exe.config");
                }
            }

            return true;
        }
    }
}
