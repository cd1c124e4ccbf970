/*
 * Wraps parsed version JSON. The constructor reads the error code, message and both bundle numbers
 * at once, and the casts truncate, so 2.9 becomes 2. The CDN URI is read only when getCdnUri is
 * called.
 */
using Boomlagoon.JSON;

namespace Launcher
{
    public class VersionData
    {
        public JSONObject data;
        public int errCode;
        public string errMsg;
        public int launcherBundle;
        public int appBundle;

        public VersionData(JSONObject data)
        {
            this.data = data;
            errCode = (int)data.GetNumber("errCode");
            errMsg = data.GetString("errMsg");
            launcherBundle = (int)data.GetNumber("launcherBundle");
            appBundle = (int)data.GetNumber("appBundle");
        }

        public string getCdnUri()
        {
            return data.GetString("cdnUri");
        }
    }
}
