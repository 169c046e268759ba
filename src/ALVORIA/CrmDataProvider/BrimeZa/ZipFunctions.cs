/*
 * Archives a log file into a zip beside it, then deletes old zip archives whose names share the
 * log's prefix. All zipping runs under one static lock; ZipLogFile takes it and calls Zip45, which
 * takes it again, as Monitor allows on the same thread. Failures are swallowed and show only as a
 * false return, and purging runs whatever the zip result.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace ALVORIA.CrmDataProvider.BrimeZa
{
    public class ZipFunctions
    {
        #region Locking

        private static object zipLockObject = new object();

        #endregion


        /// <summary>
        /// Zips a .log file beside itself, returning false on any failure, then purges expired
        /// archives of the same log family.
        /// </summary>
        public static bool Zip45(string inFileName, bool addDateToZipFileName)
        {
            lock (zipLockObject)
            {
                bool zipped = false;
                try
                {
                    // Every ".log" in the path becomes ".zip". With the date flag, "app.log"
                    // becomes "app-yyyy-MM-dd_HH-mm.zip" in local time to the minute. Create mode
                    // fails when that zip already exists, so a repeat call within the same minute,
                    // or one without the date, returns false.
                    string zipFileName = inFileName.Replace(".log", ".zip");
                    if (addDateToZipFileName)
                    {
                        zipFileName = zipFileName.Replace(".zip", "-" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm") + ".zip");
                    }
                    using (ZipArchive copiedFile = ZipFile.Open(zipFileName, ZipArchiveMode.Create))
                    {
                        copiedFile.CreateEntryFromFile(inFileName, Path.GetFileName(inFileName));
                    }
                    zipped = true;
                }
                catch (Exception)
                {
                }
                // Purging runs whether or not the zip succeeded.
                ZipFunctions.PurgeDebugFolder(Path.GetDirectoryName(inFileName), Path.GetFileName(inFileName));
                return zipped;
            }
        }

        public static void PurgeDebugFolder(string inFolderName, string inFileName)
        {
            try
            {
                if (Directory.Exists(inFolderName))
                {
                    string baseName = Path.GetFileNameWithoutExtension(inFileName);
                    int lastIndex;
                    // Walks back over trailing digits, '_' and '-', so "ServiceLog_0042" yields
                    // the prefix "ServiceLog". An empty name or one made only of these characters
                    // indexes below zero, and the outer catch ends the purge.
                    for (lastIndex = baseName.Length - 1; char.IsNumber(baseName[lastIndex]) || (baseName[lastIndex] == '_' || baseName[lastIndex] == '-'); lastIndex--)
                    {
                    }
                    if (lastIndex < baseName.Length)
                    {
                        baseName = baseName.Substring(0, lastIndex + 1);
                    }
                    // Prefixes under 10 characters stop the purge, so a short stem cannot match
                    // unrelated archives through its wildcard.
                    if (baseName.Length < 10)
                    {
                        return;
                    }
                    string[] files = Directory.GetFiles(inFolderName, baseName + "*.zip", Debugger.DeleteOldZipFilesSearchOption);
                    foreach (string filename in files)
                    {
                        FileInfo fileInfo = new FileInfo(filename);
                        // Math.Abs makes the setting's sign irrelevant: 7 or -7 both select zips
                        // created more than seven days ago, compared in UTC.
                        if (fileInfo.CreationTimeUtc < DateTime.Now.ToUniversalTime().AddDays(Math.Abs(Debugger.MaximumZipFileAgeInDays) * -1))
                        {
                            try
                            {
                                try
                                {
                                    FileAttributes fileAttributes = File.GetAttributes(filename);
                                    // XOR clears the flag here only because the check has just
                                    // shown it is set; errors in this step are ignored and the
                                    // delete is still tried.
                                    if ((fileAttributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                                    {
                                        File.SetAttributes(filename, fileAttributes ^ FileAttributes.ReadOnly);
                                    }
                                }
                                catch
                                {
                                }
                                // A failed delete is ignored so the remaining files are still
                                // checked.
                                File.Delete(filename);
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public static bool ZipLogFile(string logFileName)
        {
            return ZipLogFile(logFileName, false);
        }

        public static bool ZipLogFile(string logFileName, bool addDateToZipFileName)
        {
            lock (zipLockObject)
            {
                try
                {
                    return ZipFunctions.Zip45(logFileName, addDateToZipFileName);
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }
    }
}
