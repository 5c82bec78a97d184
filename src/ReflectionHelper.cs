/*
 * Reads the application domain's name and splits it at the first '#' into an assembly path and a
 * type name, then reports on that assembly through ToString. When the type name is "Wizards", it
 * fully loads the assembly and invokes static wizard methods on each class, joining one record per
 * class. Otherwise it loads the assembly reflection-only and lists the parameterless public
 * methods, with "Macro" in their names, of the first type whose full name matches. Each path
 * registers its own resolve handler before enumerating types. An exception during enumeration
 * returns whatever text was gathered so far.
 */
using System;
using System.IO;
using System.Reflection;

namespace VSTAReflectionHelper
{
    /// <summary>
    /// Deriving from MarshalByRefObject lets a caller in another domain use a proxy, so the loading
    /// and reflection run in this domain.
    /// </summary>
    [Serializable]
    public class ReflectionHelper : MarshalByRefObject
    {
       string m_MacroAssemblyPath; 
       string m_MacroTypeName;
       bool m_Resolving;
       public ReflectionHelper()
       {
           // The name must contain '#': for "C:\x\Lib.dll#Module1", the path is "C:\x\Lib.dll" and
           // the type name is "Module1".
           m_MacroAssemblyPath = AppDomain.CurrentDomain.SetupInformation.ApplicationName.Substring(0,AppDomain.CurrentDomain.SetupInformation.ApplicationName.IndexOf('#'));
           m_MacroTypeName = AppDomain.CurrentDomain.SetupInformation.ApplicationName.Substring(AppDomain.CurrentDomain.SetupInformation.ApplicationName.IndexOf('#')+1); 
       }

       string GetWizardInfo()
       {
           string infoText = "";
           // The handler is registered before loading so the load and the later type enumeration
           // can resolve dependencies.
           AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(curDomain_AssemblyResolve);
           Assembly assembly = Assembly.Load(m_MacroAssemblyPath);
           try
           {
               foreach (Type classType in assembly.GetTypes())
               {
                   if (classType.IsClass)
                   {
                       string wizardInfoDetails = "";
                       // Classes that lack any of the five wizard methods return false and add
                       // nothing.
                       if (GetWizardDetails(classType, out wizardInfoDetails))
                       {
                           infoText = infoText + wizardInfoDetails;
                       }

                   }
               }
           }
           catch (Exception)
           {

           }
           return infoText;
       }

       Assembly curDomain_AssemblyResolve(Object sender, ResolveEventArgs args)
       {
           // A requested name that is an existing file path is loaded from that file, otherwise it
           // is treated as a display name.
           if (File.Exists(args.Name))
           {
               return Assembly.LoadFrom(args.Name);
           }
           else if (m_Resolving)
           {
               // Load below raises this event again when probing cannot find the name; giving up
               // here lets that Load throw instead of recursing.
               return null;
           }
           else
           {
               m_Resolving = true;
               try
               {
                   return Assembly.Load(args.Name);
               }
               finally
               {
                   m_Resolving = false;
               }
           }
       }
       bool GetWizardDetails(Type classType, out string strInfo)
       {
           strInfo = "";
           string description = "";
           string name = "";
           string category = "";           
           int version = 0;
           // GetMethod by name finds only public methods, and Invoke with a null target requires
           // them to be static and parameterless.
           MethodInfo versionMethod = classType.GetMethod("GetWizardVersion");
           if (versionMethod == null)
           {
               return false;
           }

           version = (int)versionMethod.Invoke(null, null);
           MethodInfo nameMethod = classType.GetMethod("GetWizardName");
           if (nameMethod == null)
           {
               return false;
           }

           name = (string)nameMethod.Invoke(null, null);
           MethodInfo descMethod = classType.GetMethod("GetWizardInfo");
           if (descMethod == null)
           {
               return false;
           }

           description = (string)descMethod.Invoke(null, null);
           MethodInfo categoryMethod = classType.GetMethod("GetWizardCategory");
           if (categoryMethod == null)
           {
               return false;
           }

           category = (string)categoryMethod.Invoke(null, null);
           MethodInfo zenOnWizardMethod = classType.GetMethod("IsZenOnWizard");
           if (zenOnWizardMethod == null)
           {
               return false;
           }
           string zenOnWizard = (bool)zenOnWizardMethod.Invoke(null, null) ? "1" : "0";
           // Description comes before name: class Foo with description "D", name "N", category
           // "C", flag true and version 3 gives "Foo,D,N,C,1,3|".
           strInfo = classType.Name + "," + description + "," + name + "," + category + "," + zenOnWizard + "," + version.ToString() + "|";
           return true;
       }

       public override string ToString()
       {
           // The match is exact and case-sensitive.
           if (m_MacroTypeName == "Wizards")
           {
               return GetWizardInfo();
           }
           string strAddInInfo = "";
           AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve += new ResolveEventHandler(MyReflectionOnlyResolveEventHandler);
           // Reflection-only loading inspects types without running code, so dependencies come
           // only through the handler registered above.
           Assembly assembly = Assembly.ReflectionOnlyLoadFrom(m_MacroAssemblyPath);
           try
           {
               Type macroType = null;
               foreach (Type classType in assembly.GetTypes())
               {
                   // Matching is by substring, so "Module1" matches both "Lib.Module1" and
                   // "Lib.Module10", and the first in GetTypes order wins.
                   if (classType.FullName.Contains("." + m_MacroTypeName))
                   {
                       macroType = classType;
                       break;
                   }
               }
               if (macroType != null)
               {
                   foreach (MethodInfo info in macroType.GetMethods())
                   {
                       //add only methods without parameters
                       if (info.GetParameters().Length == 0 && info.Name.Contains("Macro"))
                       {
                           // Each name is followed by a space, for example "Macro1 RunMacro ".
                           strAddInInfo = strAddInInfo + info.Name + " ";
                       }
                   }
               }
           }
           catch (Exception)
           {
               
           }
           return strAddInInfo;
       }
       Assembly MyReflectionOnlyResolveEventHandler(object sender, ResolveEventArgs args)
       {
           AssemblyName assemblyName = new AssemblyName(args.Name);
           // Looks first for "<simple name>.dll" beside the main assembly, then falls back to the
           // full display name.
           string assemblyLocation = Path.GetDirectoryName(m_MacroAssemblyPath) + "\\" + assemblyName.Name + ".dll";   
           if (File.Exists(assemblyLocation))
           {
               return Assembly.ReflectionOnlyLoadFrom(assemblyLocation);
           }
           return Assembly.ReflectionOnlyLoad(args.Name);
       }
        
    }
}
