/*
 * Copies a directory tree into a destination folder and reports each step through a callback that
 * takes a state, a message, a total and a processed count. The top-level call resets two static
 * counters, creates the destination and counts every file once. It then recurses into each
 * subfolder before copying that folder's own files. Calls must not overlap, since all of them
 * share the same counters.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using xLab.Enums;

namespace DirectoryClone
{
    public class CloneDirectory
    {
        /// <summary>
        /// Holds the number of files under the source root, set once per top-level call and sent as
        /// the total in later reports.
        /// </summary>
        static int m_totalCount = 0;
        static int m_filesProcessed = 0;
        /// <summary>
        /// Entry point. It resets the shared static counters and counts the whole tree once; the
        /// recursive calls for the subfolders carry on with the same counts.
        /// </summary>
        public static Task<bool> CloneDirAsync(string SourceDir, string DestDir, Action<State, string, long, long> progress_) => CloneDirAsync(SourceDir, DestDir, progress_, false);

        private static async Task<bool> CloneDirAsync(string SourceDir, string DestDir, Action<State, string, long, long> progress_, bool subFolder_)
        {
            // Only the top-level call resets and counts; subfolder calls skip this so the shared
            // counts carry on across the recursion.
            if (!subFolder_)
            {
                m_filesProcessed = 0;
                m_totalCount = 0;

                try
                {
                    if (!Directory.Exists(DestDir))
                    {
                        Directory.CreateDirectory(DestDir);
                    }
                    m_totalCount = TotalFileCount(SourceDir);
                    progress_?.Invoke(State.DataReceived, string.Format("Total Files to copy {0}", m_totalCount), m_totalCount, 0);
                }
                catch (Exception ex)
                {
                    // A failure here, such as a missing source folder, reports Error with zero
                    // counts and returns before anything is copied.
                    progress_?.Invoke(State.Error, ex.Message, 0, 0);
                    return false;
                }
            }

            try
            {
                foreach (string d in
                          Directory.GetDirectories(SourceDir))
                {
                    // GetFileName on a folder path gives its last segment, so "src\logs" becomes
                    // "logs" under DestDir.
                    var dirName = Path.GetFileName(d);
                    if (!Directory.Exists(Path.Combine(DestDir, dirName)))
                    {
                        Directory.CreateDirectory(Path.Combine(DestDir, dirName));
                    }
                    // Awaits the subfolder copy. A false result stops the
                    // copy without a Done report at this level.
                    if (!await CloneDirAsync(d, Path.Combine(DestDir, dirName), progress_, true))
                        return false;
                }
                String[] files = Directory.GetFiles(SourceDir);

                foreach (string file in files)
                {
                    if (!Directory.Exists(DestDir))
                    {
                        Directory.CreateDirectory(DestDir);
                    }
                    await Task.Run(() =>
                    {
                        // Runs the blocking copy off the caller's thread, and the true argument
                        // overwrites any existing file of that name.
                        File.Copy(file, Path.Combine(DestDir, Path.GetFileName(file)), true);
                    });
                    // The pre-increment makes the first file report 1, so with 5 files in the tree
                    // the last report is 5 of 5.
                    progress_?.Invoke(State.Progress, file + " copied", m_totalCount, ++m_filesProcessed);

                }

            }
            catch (Exception ex)
            {
                // Error reports here pass the total as both counts.
                progress_?.Invoke(State.Error, ex.Message, m_totalCount, m_totalCount);
                return false;
            }
            // Done is sent once, after the whole tree has been copied.
            if (!subFolder_)
                progress_?.Invoke(State.Done, "Completed", m_totalCount, m_filesProcessed);
            return true;

        }

        private static int TotalFileCount(string path)
        {
            //get path files count
            // GetFileCount searches recursively, so subfolder files are counted too.
            return GetFileCount(path);


        }

        private static int GetFileCount(string directory)
        {

            // AllDirectories makes this count include the files in every nested folder, which the
            // recursive copy also visits.
            return Directory.EnumerateFiles(directory ?? "", "*.*", SearchOption.AllDirectories)
                             .Count();
        }


    }
}
