using System;
using System.IO;
using System.Windows.Forms;

namespace Launcher
{
    public static class Loger
    {
        private static readonly object sync = new object();
        private static readonly string path = Application.StartupPath + "\\launcher.log";

        // 로그 파일에 한 줄을 남깁니다. newFile 이 true 이면 새 파일로 시작합니다.
        public static void Log(string message, bool newFile = false)
        {
            lock (sync)
            {
                using (var writer = new StreamWriter(path, !newFile))
                {
                    writer.WriteLine(message);
                }
            }
        }
    }
}
