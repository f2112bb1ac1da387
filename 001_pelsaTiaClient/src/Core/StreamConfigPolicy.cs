namespace pelsaTia.Client.Core
{
    /// <summary>
    /// 按屏幕墙列数决定推流帧率与 JPEG 质量：列数越多，每张卡片越小，帧率与质量越低。
    /// </summary>
    public static class StreamConfigPolicy
    {
        public static void GetConfigByColumns(int columns, out int fps, out int quality)
        {
            if (columns <= 1) { fps = 30; quality = 80; }
            else if (columns == 2) { fps = 20; quality = 70; }
            else if (columns == 3) { fps = 15; quality = 60; }
            else if (columns <= 5) { fps = 10; quality = 50; }
            else { fps = 5; quality = 40; }
        }
    }
}
