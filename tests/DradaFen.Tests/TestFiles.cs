/*
 * Creates an empty folder under the system temp path, unique per call through a new GUID.
 */
namespace DradaFen.Tests
{
    internal static class TestFiles
    {
        public static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "dradafen-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
