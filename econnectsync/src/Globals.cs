using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace econnect.sync
{
    /// <summary>
    /// Conversions shared by the row views and the requests. Values are written in the invariant
    /// culture, and a null value gives an empty string.
    /// </summary>
    public static class Globals
    {
        /// <summary>
        /// A digest of the values in their order, the same in every run, so it can be stored and
        /// compared later. A null value counts as an empty one.
        /// </summary>
        public static string CalcHash(params string[] values)
        {
            using (var sha = SHA256.Create())
            {
                var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join("\u001F", values.Select(v => v ?? string.Empty))));
                return BitConverter.ToString(bytes).Replace("-", string.Empty);
            }
        }

        public static string FloatToString(float? value)
        {
            return value?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        }

        public static string DoubleToString(double? value)
        {
            return value?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        }

        public static string IntToString(int? value)
        {
            return value?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        }

        public static string ShortToString(short? value)
        {
            return value?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        }

        public static string BoolToString(bool? value)
        {
            return value?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        }

        public static string DateTimeToString(DateTime? value)
        {
            return value?.ToString(Row.DateTimeFormat, CultureInfo.InvariantCulture) ?? string.Empty;
        }

        /// <summary>
        /// Loads the picture, scales it down so no side passes maxSize, and returns it as a JPEG
        /// of the given quality (0-100) in base64. A failure goes to the delegate and gives null.
        /// </summary>
        public static string PictureToJpgBase64(string file, ISyncDelegate del, int maxSize, long quality)
        {
            try
            {
                using (var image = Image.FromFile(file))
                {
                    var scale = Math.Min(1d, (double)maxSize / Math.Max(image.Width, image.Height));
                    var width = Math.Max(1, (int)Math.Round(image.Width * scale));
                    var height = Math.Max(1, (int)Math.Round(image.Height * scale));
                    using (var bitmap = new Bitmap(image, width, height))
                    using (var ms = new MemoryStream())
                    {
                        var encoder = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
                        var parameters = new EncoderParameters(1);
                        parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
                        bitmap.Save(ms, encoder, parameters);
                        return Convert.ToBase64String(ms.ToArray());
                    }
                }
            }
            catch (Exception ex)
            {
                del?.OnException(ex, "Error converting picture '" + file + "'");
                return null;
            }
        }
    }
}
