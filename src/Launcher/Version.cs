namespace Launcher
{
    public static class Version
    {
        // 런처 자신의 번들 번호
        public const int bundle = 1;
    }
}
