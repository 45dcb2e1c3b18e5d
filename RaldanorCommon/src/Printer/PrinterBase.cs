using Raldanor.Common.Devices;
using System;
using System.Drawing;

namespace Raldanor.Common.Printer
{
    /// <summary>
    /// Base class to provide get access to an IPrinter
    /// </summary>
    public abstract class PrinterBase : IDevice
    {
        /// <summary>
        /// Optional. When it is null, Open simply calls CustomOpen again after a failure, with no
        /// recovery step in between.
        /// </summary>
        IOpenCheckDelegate _openCheckDelegate;
        /// <summary>
        /// Open Check Delegate
        /// </summary>
        public IOpenCheckDelegate OpenCheckDelegate
        {
            get { return _openCheckDelegate; }
            set { _openCheckDelegate = value; }
        }

        /// <summary>
        /// Default port used until a caller sets PrinterPort. The base class only stores it, and
        /// derived classes decide how it is used.
        /// </summary>
        string _printerPort = "COM0";
        /// <summary>
        /// Port used to communicate with the printer
        /// </summary>
        public string PrinterPort
        {
            get { return _printerPort; }
            set { _printerPort = value; }
        }

        #region ABSTRACT_FUNCTIONS
        /// <summary>
        /// Private overridable Custom Open method implemented in derived class
        /// </summary>
        /// <returns></returns>
        protected abstract bool CustomOpen();

        /// <summary>
        /// Clost the printer
        /// </summary>
        public abstract void Close();

        /// <summary>
        /// Check if printer is open
        /// </summary>
        /// <returns></returns>
        public abstract bool IsOpened();

        /// <summary>
        /// Print some text
        /// </summary>
        /// <param name="text">Text to print</param>
        /// <returns></returns>
        public abstract bool PrintText(string text);
        
        /// <summary>
        /// Print some _small text_
        /// </summary>
        /// <param name="text">Text to print</param>
        /// <returns></returns>
        public abstract bool PrintSmallText(string text);
    
        /// <summary>
        /// Print some _big text_
        /// </summary>
        /// <param name="text">Text to print</param>
        /// <returns></returns>
        public abstract bool PrintBigText(string text);

        /// <summary>
        /// Print an image image
        /// </summary>
        /// <param name="image">Image to print</param>
        /// <returns></returns>
        public abstract bool PrintImage(PrinterImage image);

        /// <summary>
        /// Print a line
        /// </summary>
        /// <returns></returns>
        public abstract bool PrintLine();

        /// <summary>
        /// Print a line of dashes
        /// </summary>
        /// <returns></returns>
        public abstract bool PrintLineDashes();

        /// <summary>
        /// Prepare the printer for the paper cut
        /// </summary>
        /// <returns></returns>
        public abstract bool PrepareToCut();

        /// <summary>
        /// Returns the bold format text
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public abstract string FormatBold(string text);

        /// <summary>
        /// Returns the italics format text
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public abstract string FormatItalics(string text);

        /// <summary>
        /// Returns the underlined format text
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public abstract string FormatUnderlinde(string text);

        /// <summary>
        /// Returns a row with left and right texts
        /// </summary>
        /// <param name="leftText">text to left align</param>
        /// <param name="rightText">text to right align</param>
        /// <returns></returns>
        public abstract string FormatRighAlign(string leftText, string rightText);

        /// <summary>
        /// Returns a row with a center alined text
        /// </summary>
        /// <param name="text">text to center align</param>
        /// <returns></returns>
        public abstract string FormatCenterAlign(string text);

        /// <summary>
        /// Create image from a file
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public abstract PrinterImage CreateImage(string filename);

        /// <summary>
        /// Create image from a bitmap
        /// </summary>
        /// <param name="bitmap"></param>
        /// <returns></returns>
        public abstract PrinterImage CreateImage(Bitmap bitmap);

        /// <summary>
        /// Create image from a signature
        /// </summary>
        /// <param name="signature"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <returns></returns>
        public abstract PrinterImage CreateImage(string signature, int width, int height);

        #endregion ABSTRACT_FUNCTIONS

        #region CHARACTERS
        /// <summary>
        /// Return a character TAB sequence.
        /// </summary>
        /// <returns></returns>
        public string CharTab() { return CharTabs(1); }

        /// <summary>
        /// Return a TAB sequences string
        /// </summary>
        /// <param name="num">Number of TAB to return</param>
        /// <returns></returns>
        public abstract string CharTabs(int num);

        /// <summary>
        /// Return a character RETURN sequence
        /// </summary>
        /// <returns></returns>
        public string CharReturn() { return CharReturns(1); }

        /// <summary>
        /// Return a RETURN sequences string
        /// </summary>
        /// <param name="num">Number of RETURN to return</param>
        /// <returns></returns>
        public abstract string CharReturns(int num);

        /// <summary>
        /// Return a character EURO
        /// </summary>
        /// <returns></returns>
        public string CharEuro() { return CharEuros(1); }

        /// <summary>
        /// Return a EURO sign string
        /// </summary>
        /// <param name="num">Number of EURO to return</param>
        /// <returns></returns>
        public abstract string CharEuros(int num);
        #endregion CHARACTERS

        #region PUBLIC_FUNCTIONS
        /// <summary>
        /// Constructor
        /// </summary>
        public PrinterBase()
        {
        }

        /// <summary>
        /// Open the printer
        /// </summary>
        /// <returns></returns>
        public virtual bool Open()
        {
            // Check if printer is already open
            if (IsOpened())
                return true;

            // Open makes at most three CustomOpen attempts. With max = 2, the loop runs while
            // count <= 2, so count takes the values 0, 1 and 2. The delegate is consulted only
            // after the first two failures (count 0 and 1), never after the last one. The loop
            // ends as soon as IsOpened reports true, even if CustomOpen returned false.
            int count = 0;
            int max = 2;

            do
            {
                // Try to open the printer
                if (!CustomOpen())
                {
                    // If it fails and there is a delegate then ask it to make checks
                    // and then try again (until counter is max)
                    if (count < max)
                    {
                        // CheckOpenDevice gets this printer so it can inspect or adjust it, for
                        // example PrinterPort, before the next attempt.
                        if (_openCheckDelegate != null)
                            _openCheckDelegate.CheckOpenDevice(this);

                    }
                }
                // The counter advances even when CustomOpen succeeds. The loop condition uses
                // IsOpened, not CustomOpen's result, to decide whether to stop.
                count++;
            }
            while (!IsOpened() && count <= max);

            // Return result of open
            return IsOpened();
        }

        /// <summary>
        /// Some printers may need additional initialization parameters
        /// </summary>
        /// <param name="paramName">Param setting name</param>
        /// <param name="paramValue">Value to assign</param>
        public virtual void SetParam(string paramName, object paramValue)
        {
        }

        /// <summary>
        /// Disposes a printer image
        /// </summary>
        /// <param name="image"></param>
        /// <returns></returns>
        public virtual void DisposeImage(PrinterImage image)
        {
            // Null is accepted and ignored, so callers can pass the result of a failed CreateImage
            // straight through.
            if(image != null)
                image.Dispose();
        }
        #endregion PUBLIC_FUNCTIONS
    }
}
