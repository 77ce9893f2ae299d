/*
 * Copies a DLL embedded in this assembly into a folder on disk and returns the written file's full
 * path. It picks the x64 or x86 copy by the running process's bitness.
 */
using System.IO;
using System.Reflection;
using System.Windows;

namespace Talrovel.Services;

public static class DllExtractor
{
    public static string Extract(string dllFileName, string outputPath)
    {
        Assembly assembly = Assembly.GetExecutingAssembly();
        string resourceLibraryName;

        if (Environment.Is64BitProcess)
        {
            resourceLibraryName = "ValbeVio.Resources.Libraries.x64." + dllFileName;
        }
        else
        {
            resourceLibraryName = "ValbeVio.Resources.Libraries.x86." + dllFileName;
        }

        MessageBox.Show(resourceLibraryName);

        using Stream resourceStream = assembly.GetManifestResourceStream(resourceLibraryName) ?? throw new Exception("リソース '" + resourceLibraryName + "' が見つかりません。");
        string outputDllPath = Path.Combine(outputPath, dllFileName);

        // FileMode.Create overwrites an existing file, which fails if that DLL is currently
        // loaded. The using declaration closes the file when the method returns, so the file is
        // complete before a caller loads it.
        using var fileStream = new FileStream(outputDllPath, FileMode.Create, FileAccess.Write);
        resourceStream.CopyTo(fileStream);

        return outputDllPath;
    }
}
