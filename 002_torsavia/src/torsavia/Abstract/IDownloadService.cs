/*
 * File operations: download to a path, unzip, copy, delete, create folders, hash, launch an
 * executable, test whether a file is in use, and list the files in a folder. Most of them report
 * success as a bool.
 */
using System.Collections.Generic;
using System.IO;


namespace torsavia.Abstract
{
    public interface IDownloadService
    {
     
        bool DownloadFile(string fileUrl, string fileSavedPath);
        bool UnzipFile(string fileSavedPath, string fileUnzipPath);
        bool CopyFile(string fileSourcePath, string fileCopyPath);

        bool ClearFile(string fullPath);

        bool CreateNewDirectory(string folderPath);

        string GetFileHash(string filePath);

        /// <summary>
        /// This method returns nothing, so a caller cannot learn from it whether the process
        /// started; paras defaults to empty and useShell to true.
        /// </summary>
        void StartExe(string workDir, string fileName, string paras = "",  bool useShell = true);

        bool IsFileInUsed(string filePath);

        List<FileInfo> ListAllFiles(string folderPath);
    }
}
