using System.Runtime.CompilerServices;

namespace Raldanor.Common.Reports
{
    /// <summary>
    /// Defines class to create or use report templates
    /// </summary>
    public abstract class ReportHandler
    {
        /// <summary>
        /// Loads a report to use or an empty one to start from scratch
        /// </summary>
        /// <param name="file">Name of the file to load</param>
        public abstract void LoadReport(string file);

        /// <summary>
        /// Sets the connection string to the report
        /// </summary>
        /// <param name="connectionString">Conection string</param>
        public abstract void SetConnectionString(string connectionString);

        /// <summary>
        /// Pass a parameter value to the report
        /// </summary>
        /// <param name="complexName">Name of the parameter</param>
        /// <param name="value">Object with the values proper to the type to be used.</param>
        public abstract void SetParameterValue(string complexName, object value);

        /// <summary>
        /// Export the report result to a pdf file
        /// </summary>
        /// <param name="fileName">Path and name of the file to save</param>
        public abstract void ExportToPDF(string fileName);
    }
}
