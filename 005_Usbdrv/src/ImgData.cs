namespace Usbdrv
{
    /// <summary>
    /// A fingerprint image as the reader gives it.
    /// </summary>
    public class ImgData
    {
        public byte[] Data { get; set; }
        public int Height { get; set; }
        public int Width { get; set; }
    }
}
