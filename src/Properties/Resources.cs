using System.Drawing;

namespace Main.Properties
{
    /// <summary>
    /// The splash art, embedded beside this file as PNG placeholders.
    /// </summary>
    internal static class Resources
    {
        internal static Bitmap img_splash_en { get { return Load("img_splash_en"); } }

        internal static Bitmap pc_gg1a { get { return Load("pc_gg1a"); } }

        internal static Bitmap pc_gg1b { get { return Load("pc_gg1b"); } }

        private static Bitmap Load(string name)
        {
            return new Bitmap(typeof(Resources).Assembly.GetManifestResourceStream("Main.Properties." + name + ".png"));
        }
    }
}
