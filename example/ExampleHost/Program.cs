/*
 * Example host: does what a host program does with the library and no more. It takes one argument
 * "<assembly path>#<type name>", creates an AppDomain with that ApplicationName, creates
 * ReflectionHelper in it, prints its ToString() on one line and unloads the domain.
 */
using System;
using VSTAReflectionHelper;

namespace ExampleHost
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Console.WriteLine(Describe(args[0]));
        }

        public static string Describe(string applicationName)
        {
            AppDomainSetup setup = new AppDomainSetup();
            setup.ApplicationBase = AppDomain.CurrentDomain.BaseDirectory;
            setup.ApplicationName = applicationName;
            AppDomain domain = AppDomain.CreateDomain("ReflectionHelper", null, setup);
            try
            {
                ReflectionHelper helper = (ReflectionHelper)domain.CreateInstanceAndUnwrap(typeof(ReflectionHelper).Assembly.FullName, typeof(ReflectionHelper).FullName);
                return helper.ToString();
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }
    }
}
