/*
 * Turns off parallel test runs, and finds the repository root by climbing from the test output
 * folder to the folder holding the solution file.
 */
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public static class Paths
{
    public static readonly string Root = FindRoot(AppContext.BaseDirectory);

    public static string Stubs(string path) => Path.Combine(Root, "stubs", path);

    /// <summary>
    /// Trimming the trailing slash makes GetDirectoryName return the parent folder, not the same
    /// folder.
    /// </summary>
    private static string FindRoot(string folder) => File.Exists(Path.Combine(folder, "EZScan.slnx")) ? folder : FindRoot(Path.GetDirectoryName(folder.TrimEnd('/'))!);
}
