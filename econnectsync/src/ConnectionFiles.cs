/*
 * Treats a directory as a data source, with subclasses supplying the file format. Input reads the
 * files that match a search pattern, oldest creation time first, parses each into rows, and
 * returns one group per file that carries the file's full path. Once the caller has handled those
 * groups, SetInputProcessed deletes the files. Output writes each batch of remote data to a new
 * file in the same directory, named from a type prefix plus the batch's newest timestamp. Open
 * must run first because it sets the directory that every later call uses. Failures in opening,
 * reading a file or writing output go to the delegate and are not thrown.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace econnect.sync
{
    /// <summary>
    /// Subclasses supply the default search pattern, the parser for one input file, one writer per
    /// kind of remote data, and the extension of output files.
    /// </summary>
    public abstract class ConnectionFiles : ConnectionBase<DataSourceFiles>
    {
        /// <summary>
        /// A failed Open sets this to null; Dispose closes and disposes it only if a subclass has
        /// assigned one.
        /// </summary>
        protected DbConnection mConnection;
        /// <summary>
        /// Set by SetVariables and null until then, in which case PrepareExpression returns its
        /// input unchanged.
        /// </summary>
        protected FieldNameValue[] mVariables;
        /// <summary>
        /// Directory given to Open; input searches it and output files are created in it.
        /// </summary>
        protected string mSource = string.Empty;

        protected abstract string GetDefaultSearchPattern();
        protected abstract Rows ProcessInputFile(FileStream fileStream);
        protected abstract void SaveOutputToFile(FileStream fileStream, RemoteDataGeneralProduction remoteData);
        protected abstract void SaveOutputToFile(FileStream fileStream, RemoteDataUsers remoteData);
        protected abstract void SaveOutputToFile(FileStream fileStream, RemoteDataMachines remoteData);
        protected abstract string GetOutfileFileExtension();

        public ConnectionFiles(DataSourceFiles dataSource, ISyncDelegate del) :
            base(dataSource, del)
        {
        }

        /// <summary>
        /// Replaces each "{Name}" placeholder, ignoring case, with that variable's value, and a
        /// null value counts as empty. The name is escaped so the braces match literally, and "$"
        /// in the value is doubled so Regex.Replace does not read it as a group reference. For
        /// example, Line="A1" turns "x_{line}.csv" into "x_A1.csv". Variables are applied in array
        /// order, so a placeholder inside an earlier value can be replaced by a later variable.
        /// </summary>
        protected virtual string PrepareExpression(string expression)
        {
            string str = expression;

            if (mVariables != null)
            {
                foreach (var variable in mVariables)
                {
                    string value = variable.Value ?? string.Empty;
                    str = Regex.Replace(str, Regex.Escape("{" + variable.Name + "}"), value.Replace("$", "$$"), RegexOptions.IgnoreCase);
                }
            }

            return str;
        }

        /// <summary>
        /// Returns true because there is no handle to hold open between calls.
        /// </summary>
        public override bool IsOpen
        {
            get { return true; }
        }

        public override bool Open(string source)
        {
            // Stored before the directory is created, so mSource is set even when Open returns
            // false.
            mSource = source;

            try
            {
                // Creating a missing directory lets later output writes succeed on a fresh path.
                if (!Directory.Exists(source))
                {
                    Directory.CreateDirectory(source);
                }
            }
            catch (Exception ex)
            {
                Delegate?.OnException(ex, null);

                mConnection = null;
                return false;
            }

            return true;
        }

        public override void Close()
        {
        }

        public override void SetVariables(FieldNameValue[] variables)
        {
            mVariables = variables;
        }

        public override RowsGroupped ExecuteInput(string expression)
        {
            var groups = new RowsGroupped();
            // A blank expression uses the subclass default; any other value is used as the search
            // pattern as it is.
            string searchPattern = string.IsNullOrWhiteSpace(expression) ? GetDefaultSearchPattern() : expression;
            var filenames = new DirectoryInfo(mSource).GetFileSystemInfos(searchPattern).OrderBy(fi => fi.CreationTime).ToList();
            // Incremented only after a file has parsed, so group ids are 1-based and have no gaps:
            // with three files and the second one locked, the ids are "1" and "2".
            int iterator = 0;

            foreach (var file in filenames)
            {
                try
                {
                    // FileShare.Read lets other readers in, but a writer holding the file causes
                    // an IOException. The handler below skips that file, and because it stays in
                    // place it is read on a later call.
                    using (FileStream fileStream = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        var rows = ProcessInputFile(fileStream);
                        groups.Add(new RowGroup
                        {
                            Id = (++iterator).ToString(),
                            Rows = rows,
                            Extra = file.FullName
                        });
                    }
                }
                catch (IOException) //Ignore input file in use
                {

                }
                catch (Exception ex)
                {
                    // After reporting, ".err" is appended so a pattern such as "*.csv" stops
                    // matching the file. If the rename fails, the file stays and is tried again
                    // next time.
                    Delegate?.OnException(ex, "Error processing file '" + file.FullName + "'");

                    try
                    {
                        File.Move(file.FullName, file.FullName + ".err");
                    }
                    catch { }
                }
            }

            return groups;
        }

        /// <summary>
        /// Deletes the file named in each group's Extra. Deleting the file is what keeps it from
        /// being read again, so call this only after the groups' rows have been handled.
        /// </summary>
        public override void SetInputProcessed(RowsGroupped groups, DateTime? newestLastModified)
        {
            foreach (var group in groups)
            {
                File.Delete(group.Extra);
            }
        }

        protected override bool ExecuteOutputGeneralProduction(RemoteDataGeneralProduction remoteData, ref DateTime? lastDateTime)
        {
            string filename = string.Empty;

            try
            {
                filename = GetGeneralProductionFilename(remoteData) + GetOutfileFileExtension();

                // FileMode.Create overwrites a file of the same name, such as another batch with
                // the same newest second.
                using (FileStream fileStream = new FileStream(Path.Combine(mSource, filename), FileMode.Create, FileAccess.ReadWrite, FileShare.Write))
                {
                    SaveOutputToFile(fileStream, remoteData);
                }

                // Taken from the last item in list order, not the maximum used in the filename. It
                // is null for an empty list or a null EndDate. On failure lastDateTime keeps its
                // old value.
                lastDateTime = remoteData.LastOrDefault()?.EndDate;
                return true;
            }
            catch (Exception ex)
            {
                Delegate?.OnException(ex, "Error writing file '" + filename + "'");
                return false;
            }
        }

        protected virtual string GetGeneralProductionFilename(RemoteDataGeneralProduction remoteData)
        {
            // Max over nullable dates skips nulls and gives null when all are null or the list is
            // empty; the current time is used then. The result is the prefix followed by fourteen
            // digits: year, month, day, hour, minute, second.
            DateTime dt = remoteData.Max(x => x.EndDate) ?? DateTime.Now;

            return "GP" + dt.ToString("yyyyMMddHHmmss");
        }

        protected override bool ExecuteOutputUsers(RemoteDataUsers remoteData, ref DateTime? lastDateTime)
        {
            string filename = string.Empty;

            try
            {
                filename = GetUsersFilename(remoteData) + GetOutfileFileExtension();

                using (FileStream fileStream = new FileStream(Path.Combine(mSource, filename), FileMode.Create, FileAccess.ReadWrite, FileShare.Write))
                {
                    SaveOutputToFile(fileStream, remoteData);
                }

                // Updated of the last item in list order; an empty list gives null.
                lastDateTime = remoteData.LastOrDefault()?.Updated;
                return true;
            }
            catch (Exception ex)
            {
                Delegate?.OnException(ex, "Error writing file '" + filename + "'");
                return false;
            }
        }

        protected virtual string GetUsersFilename(RemoteDataUsers remoteData)
        {
            // Updated is not nullable, so Max throws on an empty list. ExecuteOutputUsers catches
            // that, reports it with an empty filename, and returns false.
            DateTime dt = remoteData.Max(x => x.Updated);

            return "US" + dt.ToString("yyyyMMddHHmmss");
        }

        protected override bool ExecuteOutputMachines(RemoteDataMachines remoteData, ref DateTime? lastDateTime)
        {
            string filename = string.Empty;

            try
            {
                filename = GetMachinesFilename(remoteData) + GetOutfileFileExtension();

                using (FileStream fileStream = new FileStream(Path.Combine(mSource, filename), FileMode.Create, FileAccess.ReadWrite, FileShare.Write))
                {
                    SaveOutputToFile(fileStream, remoteData);
                }

                // Same rule as for users: the last item's Updated, or null when the list is empty.
                lastDateTime = remoteData.LastOrDefault()?.Updated;
                return true;
            }
            catch (Exception ex)
            {
                Delegate?.OnException(ex, "Error writing file '" + filename + "'");
                return false;
            }
        }

        protected virtual string GetMachinesFilename(RemoteDataMachines remoteData)
        {
            // Same as the users name: on an empty list Max throws and the caller reports the
            // failure.
            DateTime dt = remoteData.Max(x => x.Updated);

            return "MA" + dt.ToString("yyyyMMddHHmmss");
        }

        public override void Dispose()
        {
            if (mConnection != null)
            {
                mConnection.Close();
                // The field is cleared afterwards, so a second Dispose call does nothing.
                mConnection.Dispose();

                mConnection = null;
            }
        }
    }
}
