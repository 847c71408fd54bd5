using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using xLab.Enums;

namespace DirectoryClone
{
    public class CloneDirectory
    {
        static int m_totalCount = 0;
        static int m_filesProcessed = 0;
        /// <summary>
        /// Recursive entry point. Every call, including each recursive one, resets the shared
        /// static counters and recounts its own subtree, so reported totals belong to the call that
        /// made them.
        /// </summary>
        public static async Task<bool> CloneDirAsync(string SourceDir, string DestDir, Action<State, string, long, long> progress_)
        {
            m_filesProcessed = 0;
            m_totalCount = 0;

            try
            {
                if (!Directory.Exists(DestDir))
                {
                    Directory.CreateDirectory(DestDir);
                }
                // Counting runs before any copying. A missing source throws here and reports Error
                // with zero counts, after the target folder may already exist.
                m_totalCount = TotalFileCount(SourceDir);
                progress_?.Invoke(State.DataReceived, string.Format("Total Files to copy {0}", m_totalCount), m_totalCount, 0);
            }
            catch (Exception ex)
            {
                progress_?.Invoke(State.Error, ex.Message, 0, 0);
                return false;
            }

            try
            {
                Directory.GetDirectories(SourceDir);
                foreach (string d in
                          Directory.GetDirectories(SourceDir))
                {
                    // Subfolders also advance the processed count, alongside files.
                    m_filesProcessed++;
                    var dirName = Path.GetFileName(d);
                    if (!Directory.Exists(Path.Combine(DestDir, dirName)))
                    {
                        Directory.CreateDirectory(Path.Combine(DestDir, dirName));
                    }
                    // Result blocks until the subfolder copy finishes. A false result stops the
                    // copy without a Done report at this level.
                    var result = CloneDirAsync(d, Path.Combine(DestDir, dirName), progress_);
                    if (!result.Result)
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
                        // The overwrite flag replaces any existing file of the same name.
                        File.Copy(file, Path.Combine(DestDir, Path.GetFileName(file)), true);
                    });
                    progress_?.Invoke(State.Progress, file + " copied", m_totalCount, ++m_filesProcessed);

                }

            }
            catch (Exception ex)
            {
                // On error, the total is passed as both the total and the processed count.
                progress_?.Invoke(State.Error, ex.Message, m_totalCount, m_totalCount);
                return false;
            }
            progress_?.Invoke(State.Done, "Completed", m_totalCount, m_filesProcessed);
            return true;

        }

        private static int TotalFileCount(string path)
        {
            //get path files count
            int count = 0;

            // GetFileCount searches recursively, so subfolder files are counted again below. With
            // 1 root file and 2 in one subfolder, the result is 3 + 2 = 5.
            count += GetFileCount(path);
            //add files count of each subfolder
            foreach (string d in
                      Directory.EnumerateDirectories(path))
            {
                count += GetFileCount(d);
            }

            return count;


        }

        private static int GetFileCount(string directory)
        {

            return Directory.EnumerateFiles(directory ?? "", "*.*", SearchOption.AllDirectories)
                             .Select(file => file)
                             .Count();
        }


    }
}
