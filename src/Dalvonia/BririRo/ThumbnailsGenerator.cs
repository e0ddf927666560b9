/*
 * Makes JPEG thumbnails with GDI+. vGenerateThumbnail loads the source image and computes a size
 * that fits the requested box while keeping the aspect ratio. It then draws the image into a new
 * bitmap with high-quality settings, and vRotateAndSaveImage turns it to match the EXIF
 * orientation code and saves it with the JPEG encoder at the given quality. Encoder lookup goes
 * through a static dictionary keyed by lowercase MIME type, filled on first use.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Drawing;
using System.Drawing.Imaging;



namespace BririRo
{
    public class ThumbnailsGenerator
    {

        /// <summary>
        /// Shared by all instances; it is created and filled lazily by the Encoders property.
        /// </summary>
        private static Dictionary<string, ImageCodecInfo> encoders = null;

        /// <summary>
        /// Case-insensitive lookup, because both the stored keys and the query are lowercased;
        /// returns null when no encoder has that MIME type.
        /// </summary>
        public static ImageCodecInfo GetEncoderInfo(String mimeType)
        {
            string extcheck = mimeType.ToLower();
            ImageCodecInfo fnd = null;
            if (Encoders.ContainsKey(extcheck))
                fnd = Encoders[extcheck];

            return fnd;
        }

        public static Dictionary<string, ImageCodecInfo> Encoders
        {

            get
            {
                if (encoders == null)
                {
                    encoders = new Dictionary<string, ImageCodecInfo>();
                }
                // Fills the cache whenever it is empty, so the system encoder list is queried only
                // until the first successful fill.
                if (encoders.Count == 0)
                    foreach (ImageCodecInfo ici in ImageCodecInfo.GetImageEncoders())
                        encoders.Add(ici.MimeType.ToLower(), ici);
                return encoders;
            }
        }
        /// <summary>
        /// Rotates the passed bitmap in place when the orientation calls for it, then saves it. If
        /// anything in the try throws, such as non-numeric orientation text, the catch saves again
        /// as the bitmap is then. An exception from that second save reaches the caller.
        /// </summary>
        private void vRotateAndSaveImage(ref Bitmap resisedThumb, string sPathToSave, string sOriginalImagePath, ImageCodecInfo jpegCodec, EncoderParameters encoderParams, Object oExifOrientationType)
        {

            Bitmap OrgImage = null;
            try
            {
                if (oExifOrientationType != null)
                {
                    RotateFlipType rotateOrNot = OrientationToFlipType(oExifOrientationType.ToString());

                    if (rotateOrNot != RotateFlipType.RotateNoneFlipNone)
                    {

                        resisedThumb.RotateFlip(rotateOrNot);
                        resisedThumb.Save(sPathToSave, jpegCodec, encoderParams);
                    }
                    else
                    {
                        resisedThumb.Save(sPathToSave, jpegCodec, encoderParams);
                    }
                }
                else
                {
                    resisedThumb.Save(sPathToSave, jpegCodec, encoderParams);
                }
            }
            catch (Exception ex)
            {
                resisedThumb.Save(sPathToSave, jpegCodec, encoderParams);
            }
            finally
            {
                if (OrgImage != null)
                {
                    OrgImage.Dispose();
                }
            }

        }
        /// <summary>
        /// Maps EXIF orientation codes 1 to 8 to the GDI+ rotate/flip that makes the image upright;
        /// any other number maps to no change. Text that is not an integer makes int.Parse throw.
        /// </summary>
        private static RotateFlipType OrientationToFlipType(string orientation)
        {
            int code = int.Parse(orientation);
            switch (code)
            {
                case 1:
                    return RotateFlipType.RotateNoneFlipNone;
                case 2:
                    return RotateFlipType.RotateNoneFlipX;
                case 3:
                    return RotateFlipType.Rotate180FlipNone;
                case 4:
                    return RotateFlipType.Rotate180FlipX;
                case 5:
                    return RotateFlipType.Rotate90FlipX;
                case 6:
                    return RotateFlipType.Rotate90FlipNone;
                case 7:
                    return RotateFlipType.Rotate270FlipX;
                case 8:
                    return RotateFlipType.Rotate270FlipNone;
                default:
                    return RotateFlipType.RotateNoneFlipNone;
            }
        }
        /// <summary>
        /// Fits the image inside nWidth by nHight using integer math. A landscape 1000x300 into a
        /// 200x150 box first tries width 1000*150/300=500, which is over 200, so it becomes 200x60.
        /// A portrait 3000x4000 gives height 266, which is over 150, so it becomes 112x150. A
        /// square source skips both branches and takes the full box size.
        /// </summary>
        public void vGenerateThumbnail(string sLocalImagePath, string sRemoteImagePath, int nHight, int nWidth, Int64 lImageQuality, Object oExifOrientationType)
        {
            Bitmap resizedThumbnail = null;
            Bitmap ResizedImage = null;
            Image OriginalImage = null;

            try
            {
                OriginalImage = Image.FromFile(sLocalImagePath);

                int newH;
                int newW;

                int destX = 0, destY = 0;

                //the following 2 lines are a workaround for a GDI+ problem with thumbnails

                OriginalImage.RotateFlip(RotateFlipType.Rotate180FlipNone);
                OriginalImage.RotateFlip(RotateFlipType.Rotate180FlipNone);

                newH = nHight;
                newW = nWidth;

                // Landscape case: match the box height first, then shrink to the box width if the
                // result is too wide.
                if (OriginalImage.Height < OriginalImage.Width)
                {
                    newW = OriginalImage.Width * nHight / OriginalImage.Height;

                    if (newW > nWidth)
                    {
                        newW = nWidth;
                        newH = OriginalImage.Height * nWidth / OriginalImage.Width;
                    }

                }
                else if (OriginalImage.Height > OriginalImage.Width)
                {
                    newH = OriginalImage.Height * nWidth / OriginalImage.Width;

                    if (newH > nHight)
                    {
                        newW = OriginalImage.Width * nHight / OriginalImage.Height;
                        newH = nHight;
                    }
                }
                //Quick hack for invalid resolutions
                if (newW <= 0)
                    newW = 1;

                if (newH <= 0)
                    newH = 1;

                // The image is scaled here and then copied onto a second bitmap of the same size,
                // where the high-quality Graphics settings apply.
                ResizedImage = new Bitmap(OriginalImage, newW, newH);

                resizedThumbnail = new Bitmap(newW, newH);
                using (Graphics g = Graphics.FromImage(resizedThumbnail))
                {
                    g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;

                    g.DrawImage(ResizedImage, destX, destY);
                }


                EncoderParameter qualityParam;

                {
                    Int64 temp;

                    temp = lImageQuality;

                    // Quality is passed through to the JPEG encoder unchanged.
                    qualityParam = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, temp);
                }

                ImageCodecInfo jpegCodec = ThumbnailsGenerator.GetEncoderInfo("image/jpeg");

                EncoderParameters encoderParams = new EncoderParameters(1);

                encoderParams.Param[0] = qualityParam;

                // The orientation is applied after resizing, so the box fit uses the stored
                // orientation, not the displayed one.
                vRotateAndSaveImage(ref resizedThumbnail, sRemoteImagePath, sLocalImagePath, jpegCodec, encoderParams, oExifOrientationType);

            }
            catch (Exception e)
            {
                // Rethrows to the caller; the finally below still disposes every bitmap created so
                // far.
                throw e;

            }
            finally
            {
                if (resizedThumbnail != null)
                {
                    resizedThumbnail.Dispose();
                }

                if (ResizedImage != null)
                {
                    ResizedImage.Dispose();
                }

                if (OriginalImage != null)
                {
                    OriginalImage.Dispose();
                }

            }
        }

    }
}
