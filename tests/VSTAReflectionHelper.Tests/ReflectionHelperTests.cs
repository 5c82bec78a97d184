/*
 * Tests the reflection helper end to end by compiling small C# sources into assemblies with
 * CodeDom and passing "<dll path>#<type name>" to the example host's Describe. The tests never
 * inspect the helper directly; they split the single string it returns and compare the pieces with
 * expected records. Each test compiles into its own fresh temp folder, so the repeated assembly
 * name "Lib" never clashes between tests.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using Microsoft.CSharp;
using Xunit;

namespace VSTAReflectionHelper.Tests
{
    /// <summary>
    /// Each test compiles sample assemblies into a new folder and runs the helper through the
    /// example host, in a new AppDomain whose ApplicationName is "<assembly path>#<type name>".
    /// </summary>
    public class ReflectionHelperTests
    {
        /// <summary>
        /// The shared module has two methods the first test expects listed and two it expects left
        /// out: MacroWithArgument and Helper.
        /// </summary>
        const string MacroSource = @"namespace Lib {
            public class Module1 {
                public void Macro1() {}
                public static void RunMacro() {}
                public void MacroWithArgument(int value) {}
                public void Helper() {}
            }
        }";

        /// <summary>
        /// Passing references lets a later assembly compile against an earlier one, as the
        /// inheritance test does with BaseLib.
        /// </summary>
        static string Compile(string folder, string name, string source, params string[] references)
        {
            string path = Path.Combine(folder, name + ".dll");
            CompilerParameters parameters = new CompilerParameters(references, path);
            CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromSource(parameters, source);
            // Only errors fail the build; warnings are ignored, and the error text appears in the
            // assertion message.
            Assert.Empty(results.Errors.Cast<CompilerError>().Where(e => !e.IsWarning).Select(e => e.ToString()));
            return path;
        }

        static string NewFolder()
        {
            // The "N" GUID format has no hyphens or braces, so each call gets a unique folder
            // name.
            string folder = Path.Combine(Path.GetTempPath(), "rh-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        static string[] Sorted(string text, char separator)
        {
            // Sorting ordinally makes the checks independent of output order, and the trailing
            // separator becomes an empty element that sorts first: "Macro1 RunMacro " gives "",
            // "Macro1", "RunMacro".
            return text.Split(separator).OrderBy(s => s, StringComparer.Ordinal).ToArray();
        }

        [Fact]
        public void ListsParameterlessMacroMethodsOfTheNamedType()
        {
            string lib = Compile(NewFolder(), "Lib", MacroSource);
            string result = ExampleHost.Program.Describe(lib + "#Module1");
            // The trailing-space check pins the format: every name is followed by a space,
            // including the last.
            Assert.EndsWith(" ", result);
            Assert.Equal(new[] { "", "Macro1", "RunMacro" }, Sorted(result, ' '));
        }

        [Fact]
        public void ListsInheritedMacroMethodsFromADependencyBesideTheAssembly()
        {
            string folder = NewFolder();
            // BaseLib is compiled into the same folder as Lib, so the inherited method can only be
            // found if that dependency loads from beside Lib.
            string baseLib = Compile(folder, "BaseLib", "namespace BaseLib { public class MacroBase { public void BaseMacro() {} } }");
            string lib = Compile(folder, "Lib", "namespace Lib { public class Derived : BaseLib.MacroBase { public void OwnMacro() {} } }", baseLib);
            Assert.Equal(new[] { "", "BaseMacro", "OwnMacro" }, Sorted(ExampleHost.Program.Describe(lib + "#Derived"), ' '));
        }

        [Fact]
        public void ListsOneRecordPerCompleteWizardClass()
        {
            string source = @"namespace Wiz {
                public class First {
                    public static int GetWizardVersion() { return 3; }
                    public static string GetWizardName() { return ""N1""; }
                    public static string GetWizardInfo() { return ""D1""; }
                    public static string GetWizardCategory() { return ""C1""; }
                    public static bool IsZenOnWizard() { return true; }
                }
                public class Second {
                    public static int GetWizardVersion() { return 7; }
                    public static string GetWizardName() { return ""N2""; }
                    public static string GetWizardInfo() { return ""D2""; }
                    public static string GetWizardCategory() { return ""C2""; }
                    public static bool IsZenOnWizard() { return false; }
                }
                public class Incomplete {
                    public static int GetWizardVersion() { return 1; }
                    public static string GetWizardName() { return ""N3""; }
                    public static string GetWizardInfo() { return ""D3""; }
                    public static bool IsZenOnWizard() { return true; }
                }
            }";
            string lib = Compile(NewFolder(), "Wiz", source);
            // The type part here is "Wizards", which is not a class in the source, yet whole
            // records are still expected.
            string result = ExampleHost.Program.Describe(lib + "#Wizards");
            Assert.EndsWith("|", result);
            // Fields run: class, info, name, category, IsZenOnWizard as 1 or 0, then version.
            // Incomplete lacks GetWizardCategory and is expected to produce no record.
            Assert.Equal(new[] { "", "First,D1,N1,C1,1,3", "Second,D2,N2,C2,0,7" }, Sorted(result, '|'));
        }

        [Fact]
        public void ErrorPaths()
        {
            string lib = Compile(NewFolder(), "Lib", MacroSource);
            // An unknown type name is expected to give an empty string rather than an error.
            Assert.Equal("", ExampleHost.Program.Describe(lib + "#NoSuchType"));
            // A name without "#" is expected to throw.
            Assert.ThrowsAny<Exception>(() => ExampleHost.Program.Describe(lib));
        }
    }
}
