/*
 * Reports the version number of the assembly that contains this class, as text.
 */
namespace Galtarix.OEM
{
    /// <summary>Version information of the components.</summary>
    public static class OemInfo
    {
        public static string ComponentGaltarixVersion
        {
            get { return typeof(OemInfo).Assembly.GetName().Version.ToString(); }
        }
    }
}
