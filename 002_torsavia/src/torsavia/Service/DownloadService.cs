/*
 * Does the file work behind installing and updating: fetching a URL into a file, extracting a zip,
 * replacing a folder with a copy of another, deleting a file or folder, hashing a file and
 * launching a program. Most methods catch every exception, log it and return false or an empty
 * string, so callers learn of a failure only from the result; IsFileInUsed catches only
 * IOException and ListAllFiles catches nothing. Besides the logger and network service it keeps no
 * state, so calls share nothing between them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using torsavia.Abstract;
using Calabash.Common;

namespace torsavia.Service
{
    /// <summary>
    /// File work shared by the installers and the daemon download: download, unzip, directory copy,
    /// clearing, MD5 hash (upper-case hex) and starting programs.
    /// </summary>
    [Inject(LifetimeType.Singleton)]
    public class DownloadService : IDownloadService
    {
        private readonly ILogger logger;
        private readonly INetworkService networkService;

        public DownloadService(ILoggerProvider loggerProvider, INetworkService networkService)
        {
            this.logger = loggerProvider.GetLogger("DownloadService");
            this.networkService = networkService;
        }

        //获取文件hash
        public string GetFileHash(string filePath)
        {
            try
            {
                using (MD5 md5 = MD5.Create())
                {
                    using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                    {
                        // BitConverter.ToString gives pairs such as "D4-1D-8C", and removing the
                        // dashes leaves 32 upper-case hex characters.
                        var tempHash = md5.ComputeHash(fs);
                        var hashString = BitConverter.ToString(tempHash).Replace("-", "");
                        return hashString;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("GetFileHash " + filePath + " exception: " + ex.Message);
                // A missing or unreadable file gives "", which never equals a real 32-character
                // hash.
                return "";
            }
        }

        public bool DownloadFile( string fileUrl, string fileSavedPath)
        {
            try
            {
                using (var httpClient = networkService.CreateHttpClient())
                {
                    // Result blocks this thread, and GetAsync by default reads the whole body
                    // before returning, so the file is held in memory before the copy below
                    // starts.
                    var response = httpClient.GetAsync(fileUrl).Result;
                    if (response.IsSuccessStatusCode)
                    {
                        var responseStream = response.Content.ReadAsStreamAsync().Result;
                        // FileMode.Create truncates any existing file at that path.
                        var input = new FileStream(fileSavedPath, FileMode.Create);

                        byte[] buffer = new byte[1024];
                        // Copies in 1 KB chunks until Read returns 0 at the end of the stream.
                        int readLength = responseStream.Read(buffer, 0, buffer.Length);
                        while (readLength > 0)
                        {
                            input.Write(buffer, 0, readLength);
                            readLength = responseStream.Read(buffer, 0, buffer.Length);
                        }

                        input.Flush();
                        input.Close();
                        responseStream.Close();
                        logger.Info("Download " + fileUrl + " and save to " + fileSavedPath + " success！");
                        return true;
                    }
                    else
                    {
                        // On a non-success status no file is created.
                        logger.Error($"Download {fileUrl} Error - StatusCode：{response.StatusCode}");
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("Download " + fileUrl + " exception: " + ex.Message);
                return false;
            }
        }

        public bool UnzipFile(string zipFilePath, string unzipFolderPath)
        {
            try
            {
                if (string.IsNullOrEmpty(zipFilePath) ||
                    string.IsNullOrEmpty(unzipFolderPath))
                    return false;

                // The check is case-sensitive: "pack.ZIP" returns false without trying to extract.
                if (!zipFilePath.EndsWith(".zip"))
                    return false;

                // With overwrite true, files from the archive replace existing ones; files already
                // in the folder that the archive lacks are kept.
                ZipFile.ExtractToDirectory(zipFilePath, unzipFolderPath, true);
                logger.Info("Extract " + zipFilePath + " to " + unzipFolderPath + " success！");
                return true;
            }
            catch (Exception ex)
            {
                logger.Error("Unzip " + zipFilePath + " exception: " + ex.Message);
                return false;
            }
        }

        public bool CopyFile(string sourceFolderPath, string targetFolderPath)
        {
            try
            {
                // A missing source returns false before the target is touched.
                if(!Directory.Exists(sourceFolderPath))
                {
                    return false;
                }
                if (!Directory.Exists(targetFolderPath))
                {
                    Directory.CreateDirectory(targetFolderPath);
                }
                else
                {
                    // The target is deleted and recreated, so on success it holds exactly the
                    // source's contents; a failure after this leaves it partly copied.
                    Directory.Delete(targetFolderPath,true);
                    Directory.CreateDirectory(targetFolderPath);
                }

                string[] entryList = Directory.GetFileSystemEntries(sourceFolderPath);
                foreach(string file in entryList)
                {
                    string filePath = Path.Combine(targetFolderPath, Path.GetFileName(file));
                    if (Directory.Exists(file))
                    {
                        // Recursion copies a subfolder; that call clears and recreates its own
                        // target and logs its own success line.
                        CopyFile(file, filePath);
                    }
                    else
                    {
                        File.Copy(file, filePath, true);
                    }
                }

                logger.Info("Copy " + sourceFolderPath + " to " + targetFolderPath + " success！");
                return true;
            }
            catch (Exception ex)
            {
                logger.Error("Copy " + sourceFolderPath + " exception: " + ex.Message);
                return false;
            }
        }

        public bool ClearFile(string fullPath)
        {
            try
            {
                if (File.Exists(fullPath))
                {
                    File.Delete(fullPath);
                }
                // The path may name either a file or a folder; a path that does not exist still
                // returns true.
                if (Directory.Exists(fullPath))
                {
                    Directory.Delete(fullPath,true);
                }
                return true;
            }
            catch (Exception ex)
            {
                logger.Error("ClearFile " + fullPath + " exception: " + ex.Message);
                return false;
            }
        }

        public bool CreateNewDirectory(string folderPath)
        {
            try
            {
                // CreateDirectory also succeeds when the folder already exists, creating any
                // missing parents.
                Directory.CreateDirectory(folderPath);
                return true;
            }
            catch (Exception ex)
            {
                logger.Error("CreateNewDirectory " + folderPath + " exception: " + ex.Message);
                return false;
            }
        }

        public void StartExe(string workDir, string fileName, string paras = "", bool useShell = true)
        {
            try
            {
                // Path.Combine returns fileName unchanged when it is absolute, so workDir then
                // only sets the working directory.
                var startInfo = new ProcessStartInfo()
                {
                    FileName = Path.Combine(workDir, fileName),
                    WorkingDirectory = workDir,
                    Arguments = paras,
                    UseShellExecute = useShell
                };
                // The process is not waited for, and its exit code is never read.
                Process.Start(startInfo);
                logger.Info("Start " + startInfo.FileName + " " + paras + " success！");
            }
            catch (Exception ex)
            {
                // Failures are only logged; the caller cannot tell whether the program started.
                logger.Error("StartExe " + fileName + " exception: " + ex.Message);
            }
        }

        public bool IsFileInUsed(string filePath)
        {
            // A file that does not exist counts as not in use.
            if (!File.Exists(filePath))
                return false;
            try
            {
                // FileShare.None makes the open fail with IOException while any other handle has
                // the file open; other exceptions, such as missing permission, are not caught and
                // reach the caller.
                using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    return false;
                }
            }
            catch (IOException)
            {
                return true;
            }
        }

        public List<FileInfo> ListAllFiles(string folderPath)
        {
            DirectoryInfo path = new DirectoryInfo(folderPath);
            // The new DirectoryInfo is never null, so only a missing folder takes this branch and
            // yields an empty list.
            if (path == null || path.Exists == false)
                return new List<FileInfo>(); ;
            List<FileInfo> fileList = new List<FileInfo>();
            ListAllFiles(folderPath, fileList);
            return fileList;
        }

        /// <summary>
        /// Depth first, with subfolders before the folder's own files: for root/a.txt and
        /// root/sub/b.txt the list is b.txt, then a.txt.
        /// </summary>
        private void ListAllFiles(string folderPath, List<FileInfo> fileList)
        {
            DirectoryInfo path = new DirectoryInfo(folderPath);
            var folders = path.GetDirectories();
            foreach (var folder in folders)
            {
                ListAllFiles(folder.FullName, fileList);
            }
            var files = path.GetFiles();
            foreach (var file in files)
            {
                if (file == null)
                    continue;
                fileList.Add(file);
            }
        }
    }
}
