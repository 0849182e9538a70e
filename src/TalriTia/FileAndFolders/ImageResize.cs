/*
 * Scales an image to a requested width or height while keeping its aspect ratio. It applies the
 * rotation given by the source's EXIF orientation tag and saves the result to a destination path,
 * replacing any existing file. The orientation is read by opening the source file a second time in
 * GetRotationOfImage. Failures inside the try block are logged and reported as false.
 */
using System;
using System.Drawing;
using Image = System.Drawing.Image;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;

namespace TalriTia.FileAndFolders
{
     internal static class ImageResize
     {
          /// <summary>
          /// EXIF Orientation tag id.
          /// </summary>
          private const int exifOrientationID = 0x0112; // 274
          
          internal static bool ResizeImage(string sourceImagePath, string destImagePath, int wishImageWidth, int wishImageHeight)
          {
               using Bitmap sourceBitmap = new Bitmap(sourceImagePath);
               
               int targetImageWidth = 0;
               int targetImageHeight = 0;

               // Width divided by height; a ratio of 1 or more counts as landscape, including
               // square images.
               double imageRatio = (double) sourceBitmap.Width / (double) sourceBitmap.Height;

               // If width is longer then consider it as landscape image
               if (imageRatio >= 1)
               {
                    // Landscape: only the wished width is used. Example: 4000x3000 gives a ratio
                    // of 1.333, so a wished width of 800 gives a height of 600; the int cast
                    // truncates any fraction.
                    targetImageWidth = wishImageWidth;
                    targetImageHeight = (int) (targetImageWidth / imageRatio);
               }
               // Else it is portrait
               else
               {
                    // Portrait: only the wished height is used. Example: 3000x4000 gives a ratio
                    // of 0.75, so a wished height of 600 gives a width of 450.
                    targetImageHeight = wishImageHeight;
                    targetImageWidth = (int) (targetImageHeight * imageRatio);
               }

               // The source bitmap above is created outside the try, so a missing or unreadable
               // source throws instead of returning false.
               bool successful = true;

               try
               {
                    // Create the new image - we have to keep in in the using block - otherwise the source image can't be opened
                    using Bitmap destsinationBitmap = new Bitmap(sourceBitmap, targetImageWidth, targetImageHeight);
                    
                    using Graphics graphic = Graphics.FromImage(destsinationBitmap);
                    
                    // The constructor has already scaled the pixels; DrawImage redraws the source
                    // over them with high-quality interpolation settings.
                    graphic.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    graphic.SmoothingMode = SmoothingMode.HighQuality;
                    graphic.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    graphic.CompositingQuality = CompositingQuality.HighQuality;
                    graphic.DrawImage(sourceBitmap, 0, 0, targetImageWidth, targetImageHeight);

                    // Save the new image
                    if (File.Exists(destImagePath)) File.Delete(destImagePath);

                    RotateFlipType rotationOfImage = GetRotationOfImage(sourceImagePath);

                    if (rotationOfImage != RotateFlipType.RotateNoneFlipNone)
                    {
                         // The rotation is applied after scaling, so for 90 or 270 degrees the
                         // saved width and height are swapped relative to the computed target.
                         destsinationBitmap.RotateFlip(rotationOfImage);
                    }
                    
                    destsinationBitmap.Save(destImagePath);
               }
               catch (Exception ex)
               {
                    Log.Error($"Could not Resize image: {ex.Message}");
                    successful = false;
               }

               return successful;
          }

          private static RotateFlipType GetRotationOfImage(string sourceImagePath)
          {
               // Orientation Code Rotate
               RotateFlipType rotation = RotateFlipType.RotateNoneFlipNone;

               using (Image image = Image.FromFile(sourceImagePath))
               {
                    // If the image has no orientation tag, it is left unrotated.
                    if (Array.IndexOf(image.PropertyIdList, exifOrientationID) < 0)
                    {
                         return rotation;
                    }

                    PropertyItem propertyItem = image.GetPropertyItem(exifOrientationID);

                    if (propertyItem != null && propertyItem.Value != null)
                    {
                         // Convert type
                         ushort orientation = BitConverter.ToUInt16(propertyItem.Value, 0);

                         // Each pair of orientation values maps to one rotation and no flip is
                         // ever applied; 1, 2 and any other value leave the image unrotated.
                         if (orientation is 0x3 or 0x4)
                         {
                              rotation = RotateFlipType.Rotate180FlipNone;
                         }
                         else if (orientation is 0x5 or 0x6)
                         {
                              rotation = RotateFlipType.Rotate90FlipNone;
                         }
                         else if (orientation is 0x7 or 0x8)
                         {
                              rotation = RotateFlipType.Rotate270FlipNone;
                         }
                    }
               }

               return rotation;
          }
     }
}
