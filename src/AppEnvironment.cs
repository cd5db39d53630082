/// <summary>
/// Holds shared settings and small helpers: the update server address from OC_SERVER_URL or a
/// default, the working folder under roaming application data, and text conversions for native
/// strings and 0/1 flags.
/// </summary>
public class AppEnvironment
{
    public static string serverUrl()
    {
        return System.Environment.GetEnvironmentVariable("OC_SERVER_URL") ?? "https://updates.example";
    }

    public static unsafe string ReadAnsiString(sbyte* orig)
    {
        return new string(orig);
    }

    public static string intToNiceBool(int val)
    {
        if (val == 0)
            return "No";
        if (val == 1)
            return "Yes";
        return "--";
    }

    public static string master_app_workdir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + "\\ELDADEX\\ELDADEX Operations Center\\";
}
