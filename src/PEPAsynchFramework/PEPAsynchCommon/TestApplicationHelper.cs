using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Reflection;
using System.IO;

namespace PEPAsynchCommon
{
    /// <summary>
    /// This class has one purpose, to locate the plugins in the plugin directory
    /// specified by the calling program.  The registry method will not work as it is
    /// the 32-bit registry that is needed:
    /// http://support.microsoft.com/kb/896459
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("240650C1-C40E-4601-921A-300E61A0A8AD")]
    [ComVisible(true)]
    [ProgId("Sage.STOPEPAsynchPlugin.TestApplicationHelper")]
    public class TestApplicationHelper : ITestApplicationHelper
    {
        // get the list of plugin progids.  the plugin must be COM-invokable 
        // since Windows Forms are not immediately available nor are Assemblies
        public string[] GetPluginProgIds(string path)
        {
            // the array of strings to be returned
            string[] outStringList = null;

            // the list of strings for the progids
            List<string> inStringList = new List<string>();

            // if the path is valid
            if (Directory.Exists(path))
            {
                // get all of the assemblies in the path
                foreach (string file in Directory.GetFiles(path, "*PEPAsynchPlugin.dll"))
                {
                    // load this assembly
                    Assembly assembly = Assembly.LoadFile(file);

                    // get all the types that we can in this assembly
                    Type[] types = null;
                    // A file matching the pattern whose types cannot all be loaded is skipped
                    // silently. The swallowed exception leaves types null, so none of its types
                    // are offered, including those that did load.
                    try
                    {
                        // Throws ReflectionTypeLoadException when any type in the assembly cannot
                        // be resolved, for example because a dependency is missing.
                        types = assembly.GetTypes();
                    }
                    catch (Exception) { }

                    // if we have a valid types
                    if (types != null && types.Length >= 1)
                    {
                        // run through each of the types
                        foreach (Type type in types)
                        {
                            // if this type implements the plugin interface
                            if (type.GetInterface("IPEPAsynchronousPluginInterface") != null)
                            {
                                // create an instance of this type to discover it's interfaces
                                IPEPAsynchronousPluginInterface instance = (IPEPAsynchronousPluginInterface) Activator.CreateInstance(type);

                                // get the type of the instance (should be itself, but I am paranoid)
                                Type realType = instance.GetType();
                                // get the list of attributes
                                System.ComponentModel.AttributeCollection attributeCollection = System.ComponentModel.TypeDescriptor.GetAttributes(realType);
                                // sanity check
                                ProgIdAttribute progIdAttribute = (ProgIdAttribute)attributeCollection[typeof(ProgIdAttribute)];
                                // Matching is by interface name only, and each match is
                                // instantiated, so it needs a public parameterless constructor. It
                                // must also carry ProgIdAttribute. Otherwise the lookup returns
                                // null, this line throws, and the whole scan ends.
                                string progId = progIdAttribute.Value;
                                // Duplicate ids from several files are kept. If nothing is added,
                                // the method returns null rather than an empty array.
                                inStringList.Add(progId);
                            }
                        }
                    }
                }
            }

            // if we have some added strings
            if (inStringList.Count > 0)
            {
                // create the list
                outStringList = new string[inStringList.Count];
                // run through each of the list
                for (int index = 0; index < inStringList.Count; ++index)
                    // copy the value to this string
                    outStringList[index] = inStringList[index];
            }

            // return the list
            return outStringList;
        }
    }
}
