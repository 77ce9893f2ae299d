using System.Runtime.CompilerServices;

namespace Talrovel;

/// <summary>
/// Small helpers for logging.
/// </summary>
internal static class Helpers
{
    /// <summary>
    /// Name of the member that calls this.
    /// </summary>
    public static string CallerName([CallerMemberName] string name = "") => name;
}
