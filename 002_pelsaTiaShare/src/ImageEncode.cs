/*
 * Encodes bitmaps as JPEG at a chosen quality. The JPEG codec is looked up once at type
 * initialization. EncoderParameters objects are reused through a thread-safe pool: each call takes
 * one (or creates one), replaces its single quality parameter, saves to memory and puts it back.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace pelsaTia.Share {
    public static class ImageEncode {
        /// <summary>
        /// If no JPEG encoder is installed, the type initializer throws and every use of the class
        /// fails.
        /// </summary>
        static readonly ImageCodecInfo _jpegCodec = GetEncoder(ImageFormat.Jpeg);
        static readonly ConcurrentQueue<EncoderParameters> _encoderParamsPool =
            new ConcurrentQueue<EncoderParameters>();

        /// <summary>把 Bitmap 编成 JPEG byte[]，quality 取 1-100</summary>
        public static byte[] ToJpeg(Bitmap bitmap, int quality = 80) {
            if (bitmap == null) throw new ArgumentNullException("bitmap");
            // For example, quality 0 becomes 1 and 150 becomes 100.
            quality = Math.Max(1, Math.Min(100, quality)); // 防越界
            EncoderParameters p;
            if (!_encoderParamsPool.TryDequeue(out p))
                p = new EncoderParameters(1);
            // A freshly created object has a null slot, hence the null-conditional Dispose.
            p.Param[0]?.Dispose(); // 池里复用的参数对象：先释放上一次的 EncoderParameter
            p.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)quality);
            byte[] result;
            using (var ms = new MemoryStream()) {
                bitmap.Save(ms, _jpegCodec, p);
                result = ms.ToArray();
            }
            // Returned only after a successful Save. If Save throws, this object leaves the pool
            // and a new one is made on a later call.
            _encoderParamsPool.Enqueue(p);
            return result;
        }

        static ImageCodecInfo GetEncoder(ImageFormat format) {
            foreach (ImageCodecInfo codec in ImageCodecInfo.GetImageEncoders())
                if (codec.FormatID == format.Guid) return codec;
            throw new ArgumentException("找不到" + format.ToString() + "编码器");
        }
    }
}
