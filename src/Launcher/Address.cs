/*
 * Fixes two locations: the server URI for the version check, and the local version file under bin.
 */
using System.Windows.Forms;

namespace Launcher
{
    public static class Address
    {
        public const string SERVER_CHECK_URI = "http://localhost:8080/version.json";

        public static readonly string VERSION_PATH = Application.StartupPath + "\\bin\\version.json";
    }
}
