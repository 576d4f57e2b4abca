using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Net;

namespace CyteRo.source.common.utility
{
    class ImageUtility
    {
        private ImageUtility() { }

        /// <summary>
        /// Gets a filepath and creates a BitmapSource.
        /// </summary>
        /// <param name="filename">Asolute filepath of image to load.</param>
        public static System.Windows.Media.Imaging.BitmapSource ReadImage(String filename)
        {
            System.Windows.Media.Imaging.BitmapImage bitmapImage = new System.Windows.Media.Imaging.BitmapImage();
            bitmapImage.BeginInit();
            // OnLoad reads the file fully in EndInit, so the file stream can be disposed just
            // after. This releases the lock on the file.
            bitmapImage.StreamSource = new System.IO.FileStream(filename, System.IO.FileMode.Open, System.IO.FileAccess.Read);
            bitmapImage.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bitmapImage.EndInit();
            bitmapImage.StreamSource.Dispose();
            bitmapImage.Freeze();
            return bitmapImage;
        }

        /// <summary>
        /// Gets a BitmapImage from a relative resource.
        /// </summary>
        /// <param name="resourcePath">path to a resource, relative to the assembly
        /// </param>
        /// <returns>BitmapImage, null if resourcePath did not exist.</returns>
        public static BitmapImage GetResourceImage(string resourcePath)
        {
            BitmapImage bitmapImage = new BitmapImage();
            // The pack URI names this assembly, so resourcePath is resolved inside it even when
            // the call comes from elsewhere.
            string assembly = "CyteRo";
            string uriPath = String.Format("pack://application:,,,/{0};component/{1}", assembly, resourcePath);
            try
            {
                bitmapImage.BeginInit();
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                // IgnoreImageCache makes each call decode afresh instead of returning a bitmap
                // cached for the same URI.
                bitmapImage.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                bitmapImage.UriSource = new Uri(uriPath);
                bitmapImage.EndInit();
            }
            catch (Exception e)
            {
                LogUtility.ProcessError(e, "Trying to load file " + resourcePath);
            }
            return bitmapImage;
        }

        /// <summary>
        /// Gets an Image from a URL.
        /// </summary>
        /// <param name="uri">URL of image.</param>
        /// <returns>BitmapImage of image from URL.</returns>
        public static System.Windows.Media.Imaging.BitmapImage GetImageFromURL(Uri uri)
        {
            System.Windows.Media.Imaging.BitmapImage b = null;
            WebRequest request = System.Net.WebRequest.Create(uri);
            WebResponse response = request.GetResponse();
            using (Stream stream = response.GetResponseStream())
            {
                // If the response stream cannot be read, null is returned.
                if (stream.CanRead)
                {
                    byte[] buffer;
                    using (MemoryStream received = new MemoryStream())
                    {
                        // The response is copied into memory first, so the image decodes from a
                        // seekable stream.
                        stream.CopyTo(received);
                        buffer = received.ToArray();
                    }
                    b = new BitmapImage();
                    b.BeginInit();
                    b.StreamSource = new MemoryStream(buffer);
                    b.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    b.EndInit();
                    b.StreamSource.Dispose();
                    b.Freeze();
                }
            }
            return b;
        }

        /// <summary>
        /// Load the Image file from disk at the specified size.
        /// </summary>
        /// <param name="filePath">The image to load.</param>
        /// <returns>The loaded image.</returns>
        public static BitmapSource LoadImage(string filePath,
            int resizeWidth, int resizeHeight)
        {
            return CreateImage(ReadFromFile(filePath), resizeWidth, resizeHeight);
        }

        /// <summary>
        /// Read an image from the disk.
        /// </summary>
        /// <param name="filePath">Filepath of image file.</param>
        /// <returns>A byte array containing the image</returns>
        private static byte[] ReadFromFile(string filePath)
        {
            FileStream filestream = new FileStream(filePath,
                      FileMode.Open,
                      FileAccess.Read);
            BinaryReader reader = new BinaryReader(filestream);
            // The cast to int limits the read to files under 2 GB.
            byte[] imageData = reader.ReadBytes((int)filestream.Length);
            reader.Close();
            filestream.Close();
            return imageData;
        }

        /// <summary>
        /// Write an image to the disk.
        /// </summary>
        /// <param name="imageData">Byte array of image data.</param>
        /// <param name="filePath">Filepath of image destination.</param>
        private static void WriteToFile(byte[] imageData, string filePath)
        {
            FileStream filestream = new FileStream(filePath,
                      FileMode.Create,
                      FileAccess.Write);
            BinaryWriter writer = new BinaryWriter(filestream);
            writer.Write(imageData);
            writer.Close();
            filestream.Close();
        }

        /// <summary>
        /// Given a byte array, attempt to render the image and resize if needed
        /// </summary>
        /// <param name="imageData">Array of bytes containing image data.</param>
        public static System.Windows.Media.Imaging.BitmapSource CreateImage(byte[] imageData)
        {
            // Zero for both sizes means the image is decoded at its full size.
            return CreateImage(imageData, 0, 0);
        }

        /// <summary>
        /// Given a byte array, attempt to render the image and resize if needed
        /// </summary>
        /// <param name="imageData">Array of bytes containing image data.</param>
        public static System.Windows.Media.Imaging.BitmapSource CreateImage(byte[] imageData,
            int resizeWidth, int resizeHeight)
        {
            // A null array gives null back rather than an exception.
            if (imageData == null) { return null; }

            System.Windows.Media.Imaging.BitmapImage bitmapImage = new System.Windows.Media.Imaging.BitmapImage();
            bitmapImage.BeginInit();

            // A value of zero or less leaves that dimension unset. If only one of width or height
            // is set, WPF keeps the aspect ratio. If both are set, the image is stretched to
            // exactly that size.
            if (resizeWidth > 0)
                bitmapImage.DecodePixelWidth = resizeWidth;

            if (resizeHeight > 0)
                bitmapImage.DecodePixelHeight = resizeHeight;

            // The decode settings must be set before the stream is given and before EndInit. After
            // EndInit they have no effect.
            bitmapImage.StreamSource = new MemoryStream(imageData);
            bitmapImage.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.None;
            bitmapImage.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            // OnLoad decodes the whole image during EndInit, so the stream can be disposed
            // straight after. Without it, later access would read a closed stream.
            bitmapImage.EndInit();
            bitmapImage.StreamSource.Dispose();
            // Freezing makes the bitmap usable from other threads, such as when it is loaded on a
            // worker and shown on the UI thread.
            bitmapImage.Freeze();

            // Only DpiX is checked, so an image at 96 DPI horizontally and another value
            // vertically keeps its original resolution. Math.Round lets values such as 96.01 count
            // as 96.
            double dpi = bitmapImage.DpiX;
            if (Math.Round(dpi) != 96)
            {
                dpi = 96;
                int width = bitmapImage.PixelWidth;
                int height = bitmapImage.PixelHeight;
                // The stride follows the bits per pixel of the decoded Format, rounded up to
                // whole bytes. For a 100x50 image at 32 bits that is a stride of 400.
                int stride = (width * bitmapImage.Format.BitsPerPixel + 7) / 8;
                byte[] pixelData = new byte[stride * height];
                bitmapImage.CopyPixels(pixelData, stride, 0);
                // The same pixels are rebuilt with 96 DPI, so a 300 DPI image keeps its pixel size
                // but is laid out at 96 DPI. The palette of the decoded image is passed on.
                BitmapSource img2 = BitmapSource.Create(width, height, dpi, dpi,
                                              bitmapImage.Format, bitmapImage.Palette, pixelData, stride);
                img2.Freeze();
                return img2;
            }

            return bitmapImage;
        }

        /// <summary>
        /// Encode the image into an array of byte.
        /// </summary>
        /// <param name="image">The image to convert.</param>
        /// <param name="preferredFormat">The format to convert to.</param>
        /// <returns>An array of bytes representing the image.</returns>
        public static byte[] EncodeImage(ImageSource image, string preferredFormat)
        {
            byte[] imageData = null;
            BitmapEncoder encoder = null;

            // The format is matched as a file extension with its leading dot, in any case. An
            // unmatched value leaves encoder null.
            switch (preferredFormat.ToLower())
            {
                case ".jpg":
                case ".jpeg":
                    encoder = new JpegBitmapEncoder();
                    break;
                case ".bmp":
                    encoder = new BmpBitmapEncoder();
                    break;
                case ".png":
                    encoder = new PngBitmapEncoder();
                    break;
                case ".tif":
                case ".tiff":
                    encoder = new TiffBitmapEncoder();
                    break;
                case ".gif":
                    encoder = new GifBitmapEncoder();
                    break;
                case ".wmp":
                    encoder = new WmpBitmapEncoder();
                    break;
            }

            // Anything other than a BitmapSource, such as a DrawingImage, gives null.
            if (image is BitmapSource)
            {
                MemoryStream memoryStream = new MemoryStream();
                encoder.Frames.Add(BitmapFrame.Create(image as BitmapSource));
                encoder.Save(memoryStream);

                // The stream is rewound after Save so the encoded bytes can be read from the
                // start.
                memoryStream.Seek(0, System.IO.SeekOrigin.Begin);
                imageData = new byte[memoryStream.Length];
                BinaryReader br = new BinaryReader(memoryStream);
                br.Read(imageData, 0, (int)memoryStream.Length);

                br.Close();
                memoryStream.Close();
            }
            return imageData;
        }
    }
}
