using System;
using System.IO;
using System.Reflection;


namespace VSTAReflectionHelper
{
    /// <summary>
    /// Deriving from MarshalByRefObject lets the caller use this object through a proxy, so the
    /// macro assembly is loaded only in this domain.
    /// </summary>
    [Serializable]
    public class ReflectionHelper : MarshalByRefObject
    {
        private string m_MacroAssemblyPath;
        private string m_MacroTypeName;


        public ReflectionHelper()
        {
            // ApplicationName is expected as "<assembly>#<type name>"; with no '#', IndexOf
            // returns -1 and Substring(0, -1) throws, so the helper cannot be constructed.
            m_MacroAssemblyPath = AppDomain.CurrentDomain.SetupInformation.ApplicationName.Substring(0, AppDomain.CurrentDomain.SetupInformation.ApplicationName.IndexOf('#'));
            // Everything after the first '#' is taken as the type name; the value "Wizards"
            // switches ToString to the wizard listing.
            m_MacroTypeName = AppDomain.CurrentDomain.SetupInformation.ApplicationName.Substring(AppDomain.CurrentDomain.SetupInformation.ApplicationName.IndexOf('#') + 1);
        }

        private string GetWizardInfo()
        {
            string strReturn = "";
            AppDomain curDomain = AppDomain.CurrentDomain;
            curDomain.AssemblyResolve +=
                new ResolveEventHandler(curDomain_AssemblyResolve);
            Assembly asmb = Assembly.Load(m_MacroAssemblyPath);
            try
            {
                Type[] types = asmb.GetTypes();
                foreach (Type type in types)
                {
                    string strInfo;
                    if(type.IsClass && GetWizardDetails(type,out strInfo))
                        strReturn += strInfo;
                }
            }
            catch (Exception)
            {
            }

            return strReturn;
        }
        Assembly curDomain_AssemblyResolve(object sender,ResolveEventArgs args)
        {
            if(File.Exists(args.Name))
                return Assembly.LoadFrom(args.Name);
            return Assembly.Load(args.Name);
        }
        private bool GetWizardDetails(Type ClassType, out string strInfo)
        {
            strInfo = "";
            string Info = "", Name = "", Category = "";
            int nWizVer = 0;
            bool bTESTMode=false;
            MethodInfo miWizVer = ClassType.GetMethod("GetWizardVersion");
            if (miWizVer == null)
                return false;
            // Each getter is invoked as static; the casts require int, string and bool return
            // types.
            nWizVer = (int)miWizVer.Invoke(null, null);
            
            MethodInfo miName = ClassType.GetMethod("GetWizardName");
            if (miName == null)
                return false;
            Name = (string)miName.Invoke(null, null);
            
            MethodInfo miInfo = ClassType.GetMethod("GetWizardInfo");
            if (miInfo == null)
                return false;
            Info = (string)miInfo.Invoke(null, null);

            MethodInfo miCategory = ClassType.GetMethod("GetWizardCategory");
            if (miCategory == null)
                return false;
            Category = (string)miCategory.Invoke(null, null);


            MethodInfo miZenOn = ClassType.GetMethod("IsZenOnWizard");
            if (miZenOn == null)
                return false;
            bTESTMode = (bool)miZenOn.Invoke(null, null);

            string TESTMode = "0";
            if (bTESTMode)
                TESTMode = "1";

            // Each wizard becomes "ClassName,Info,Name,Category,0|1,Version|", e.g. "MyWiz,Desc,My
            // Wizard,Tools,1,3|".
            strInfo = ClassType.Name.ToString() + "," + Info + "," + Name + "," + Category + "," + TESTMode + "," + nWizVer + "|";
            return true;
        }

        /// <summary>
        /// ToString carries the result across the domain boundary: space-separated parameterless
        /// macro names, or the wizard list.
        /// </summary>
        public override string ToString()
        {
            if (m_MacroTypeName == "Wizards")
                return GetWizardInfo();

            string result = "";
            AppDomain curDomain = AppDomain.CurrentDomain;
            curDomain.ReflectionOnlyAssemblyResolve +=
                new ResolveEventHandler(MyReflectionOnlyResolveEventHandler);
            // Reflection-only loading lets methods be listed without running code from the macro
            // assembly; the resolve handler must be attached first so dependencies can be found.
            Assembly asmb = Assembly.ReflectionOnlyLoadFrom(m_MacroAssemblyPath);
            try
            {
                Type[] baseTypes = asmb.GetTypes();
                Type tgtType = null;
                foreach (Type baseType in baseTypes)
                {
                    // Matches the first type whose full name contains "." plus the type name, so
                    // "A.Macros" also matches a request for "Mac".
                    if (baseType.FullName.Contains("." + m_MacroTypeName))
                    {
                        tgtType = baseType;
                        break;
                    }
                }
                if (tgtType != null)
                {
                    MethodInfo[] methods = tgtType.GetMethods();
                    foreach (MethodInfo method in methods)
                    {
                        ParameterInfo[] pars = method.GetParameters();
                        // Only methods taking no parameters whose name contains "Macro" are
                        // returned, including inherited public ones.
                        if (pars.Length == 0 && method.Name.Contains("Macro"))
                            result += method.Name + " ";
                    }
                }

            }
            catch (Exception)
            {
            }

            return result;
        }

        private Assembly MyReflectionOnlyResolveEventHandler(object sender, ResolveEventArgs args)
        {
            AssemblyName an = new AssemblyName(args.Name);
            // Dependencies are looked up first as "<name>.dll" beside the macro assembly.
            string strAssemblyFileName = Path.GetDirectoryName(m_MacroAssemblyPath) + "\\" + an.Name + ".dll";
            if (File.Exists(strAssemblyFileName))
                return Assembly.ReflectionOnlyLoadFrom(strAssemblyFileName); 

            return Assembly.ReflectionOnlyLoad(args.Name);
        }
    }
}
