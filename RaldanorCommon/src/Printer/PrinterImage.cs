using System.Drawing;

namespace Raldanor.Common.Printer
{
    /// <summary>
    /// Class to manage an image to print.
    /// </summary>
    public abstract class PrinterImage
    {
        #region ABSTRACT_FUNCTIONS
        /// <summary>
        /// Dispose the object
        /// </summary>
        public abstract void Dispose();
        #endregion ABSTRACT_FUNCTIONS

        #region CONSTRUCTORS
        // We define these constructors so in derived classes of printers we don't need to do it.
        /// <summary>
        /// Constructor
        /// </summary>
        public PrinterImage(string filename)
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public PrinterImage(Bitmap bitmap)
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="signature">Signature reperesenntion in text format</param>
        /// <param name="width">Signature image width</param>
        /// <param name="height">Signature image height</param>
        public PrinterImage(string signature, int width, int height)
        {
        }
        #endregion CONSTRUCTORS
    }
}
