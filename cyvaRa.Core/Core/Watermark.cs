/*
 * Draws an optional image watermark onto a copy of a picture and writes the result in a format
 * chosen by the extension of the save path. AddImageSignPic paints the source onto a 32-bit ARGB
 * canvas. DrawMark then places the mark in one of nine grid cells at the requested opacity, and
 * Save encodes the result. The source image is disposed in every case, even when drawing or saving
 * throws.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;

namespace cyvaRa.Core
{
    /// <summary>
    /// 图片水印
    /// </summary>
    public static class Watermark
    {
        /// <summary>
        /// 在图片上加图片水印, 另存为 saveAs, 并释放 img (之后可删除原文件).
        /// </summary>
        /// <param name="img">原图</param>
        /// <param name="saveAs">保存路径</param>
        /// <param name="watermarkFile">水印图片路径 (不存在时只另存原图)</param>
        /// <param name="position">位置 1-9 (九宫格, 1 左上, 5 居中, 9 右下)</param>
        /// <param name="jpegQuality">JPEG 质量 0-100</param>
        /// <param name="transparency">透明度 1-10 (10 为不透明)</param>
        public static void AddImageSignPic(Image img, string saveAs, string watermarkFile, int position, int jpegQuality, int transparency)
        {
            try
            {
                // 注意: MONO_IOMAP 不覆盖 GDI+ 的文件调用, 所以读写都经过 FileStream
                if (Path.DirectorySeparatorChar == '/')
                {
                    // On systems whose separator is /, backslashes in both paths are converted, so
                    // Windows-style paths still resolve.
                    saveAs = saveAs.Replace('\\', '/');
                    watermarkFile = watermarkFile == null ? null : watermarkFile.Replace('\\', '/');
                }
                using (Bitmap canvas = new Bitmap(img.Width, img.Height, PixelFormat.Format32bppArgb))
                {
                    using (Graphics g = Graphics.FromImage(canvas))
                    {
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        // Every extension other than .png, .gif and .bmp counts as JPEG here, so
                        // those canvases get a white background in place of transparent areas.
                        if (IsJpeg(saveAs))
                        {
                            g.Clear(Color.White); // JPEG 无透明通道
                        }
                        // The source is drawn at its own size onto a canvas of the same size, so
                        // this copies rather than resizes.
                        g.DrawImage(img, new Rectangle(0, 0, canvas.Width, canvas.Height), 0, 0, img.Width, img.Height, GraphicsUnit.Pixel);
                        // A missing or empty watermark path is not an error; the image is saved
                        // without a mark.
                        if (!string.IsNullOrEmpty(watermarkFile) && File.Exists(watermarkFile))
                        {
                            DrawMark(g, canvas.Width, canvas.Height, watermarkFile, position, transparency);
                        }
                    }
                    // Runs after the Graphics object is disposed, so all drawing is finished
                    // before Save encodes the canvas.
                    string dir = Path.GetDirectoryName(saveAs);
                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }
                    Save(canvas, saveAs, jpegQuality);
                }
            }
            finally
            {
                img.Dispose();
            }
        }

        private static void DrawMark(Graphics g, int width, int height, string watermarkFile, int position, int transparency)
        {
            using (FileStream fs = File.OpenRead(watermarkFile))
            using (Image mark = Image.FromStream(fs))
            {
                // 水印比原图大时按比例缩小
                double scale = Math.Min(1.0, Math.Min((double)width / mark.Width, (double)height / mark.Height));
                // The scale never exceeds 1, so small marks keep their size. A 400x100 mark on a
                // 200x300 image scales by 0.5 to 200x50. Math.Max keeps a tiny result from
                // reaching zero.
                int w = Math.Max(1, (int)(mark.Width * scale));
                int h = Math.Max(1, (int)(mark.Height * scale));

                // Positions outside 1 to 9 fall back to 9, the bottom-right cell.
                if (position < 1 || position > 9)
                {
                    position = 9;
                }
                // Maps the cell number to a column and row: position 6 gives col 2 and row 1,
                // which is the right edge, vertically centred.
                int col = (position - 1) % 3;
                int row = (position - 1) / 3;
                int margin = 10;
                int x = col == 0 ? margin : (col == 1 ? (width - w) / 2 : width - w - margin);
                int y = row == 0 ? margin : (row == 1 ? (height - h) / 2 : height - h - margin);
                // Clamping keeps the mark on the canvas when the 10-pixel margin doesn't fit. For
                // example, a mark as wide as the image lands at x = 0.
                x = Math.Max(0, Math.Min(x, width - w));
                y = Math.Max(0, Math.Min(y, height - h));

                // Transparency is clamped to 1..10 and divided by 10. Matrix33 scales the alpha
                // channel, so a value of 7 draws the mark at 70% opacity.
                float alpha = Math.Max(1, Math.Min(10, transparency)) / 10f;
                ColorMatrix matrix = new ColorMatrix();
                matrix.Matrix33 = alpha;
                using (ImageAttributes attributes = new ImageAttributes())
                {
                    attributes.SetColorMatrix(matrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
                    g.DrawImage(mark, new Rectangle(x, y, w, h), 0, 0, mark.Width, mark.Height, GraphicsUnit.Pixel, attributes);
                }
            }
        }

        private static bool IsJpeg(string path)
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            return ext != ".png" && ext != ".gif" && ext != ".bmp";
        }

        private static void Save(Bitmap canvas, string saveAs, int jpegQuality)
        {
            string ext = Path.GetExtension(saveAs).ToLowerInvariant();
            // FileMode.Create overwrites any existing file at saveAs.
            using (FileStream fs = new FileStream(saveAs, FileMode.Create))
            {
                if (ext == ".png")
                {
                    canvas.Save(fs, ImageFormat.Png);
                }
                else if (ext == ".gif")
                {
                    canvas.Save(fs, ImageFormat.Gif);
                }
                else if (ext == ".bmp")
                {
                    canvas.Save(fs, ImageFormat.Bmp);
                }
                else
                {
                    // JPEG goes through the encoder lookup so that a quality parameter can be
                    // passed, clamped to 0..100.
                    ImageCodecInfo codec = Array.Find(ImageCodecInfo.GetImageEncoders(), c => c.FormatID == ImageFormat.Jpeg.Guid);
                    using (EncoderParameters ep = new EncoderParameters(1))
                    {
                        ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)Math.Max(0, Math.Min(100, jpegQuality)));
                        canvas.Save(fs, codec, ep);
                    }
                }
            }
        }
    }
}
