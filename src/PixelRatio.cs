namespace Coruscant_FW_Update
{
    /// <summary>
    /// 显示器缩放比例，由 InitForm 测量，供 Chromium 的 force-device-scale-factor 使用。
    /// </summary>
    public static class PixelRatio
    {
        public static float pixelRatio = 1f;
    }
}
