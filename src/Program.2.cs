/*
 * Entry point that installs an assembly resolver before starting the WPF application. Dependency
 * assemblies embedded as manifest resources can then be loaded from memory when the runtime cannot
 * find them elsewhere.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace Talrovel
{
    /// <summary>
    /// エントリポイント。
    /// </summary>
    public class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            // Registered before App.Main so that it is in place before the application starts
            // loading its types.
            AppDomain.CurrentDomain.AssemblyResolve += OnResolveAssembly;
            App.Main();
        }

        /// <summary>
        /// 埋め込みリソースからアセンブリを解決。
        /// </summary>
        /// <param name="sender">送信者。</param>
        /// <param name="args">イベント引数。</param>
        /// <returns>解決したアセンブリ。</returns>
        private static Assembly? OnResolveAssembly(object? sender, ResolveEventArgs args)
        {
            Assembly executingAssembly = Assembly.GetExecutingAssembly();
            AssemblyName assemblyName = new AssemblyName(args.Name);
            string resourcePath = assemblyName.Name + ".dll";

            // A requested name without culture info is not resolved here.
            if (assemblyName.CultureInfo == null)
                return null;

            // For a culture such as "ja", Foo.dll is looked up as "ja\Foo.dll"; requests with the
            // invariant culture use the plain "Foo.dll".
            if (!assemblyName.CultureInfo.Equals(CultureInfo.InvariantCulture))
                resourcePath = string.Format("{0}\\{1}", assemblyName.CultureInfo, resourcePath);

            using Stream? stream = executingAssembly.GetManifestResourceStream(resourcePath);
            if (stream == null)
                return null;

            byte[] assemblyBytes = new byte[stream.Length];
            stream.Read(assemblyBytes, 0, assemblyBytes.Length);
            return Assembly.Load(assemblyBytes);
        }
    }
}
