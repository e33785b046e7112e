/* Stand-in for Microsoft.Win32.Registry on Linux, where the real one throws: there is no registry,
   so every value is missing and GetValue answers the default it is given. */
namespace Microsoft.Win32;

public static class Registry
{
	public static object GetValue(string keyName, string valueName, object defaultValue) => defaultValue;
}
