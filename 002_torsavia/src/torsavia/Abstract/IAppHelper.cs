/*
 * Assorted app utilities: save and load files, Base64 conversion, file-size formatting, screen
 * scale and window centering, JSON serialization, hashing, simplified and traditional Chinese
 * conversion, shortcuts, running batch files or commands, and HTTP GET and POST.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Windows;
namespace torsavia.Abstract
{
    public interface IAppHelper
    {
        bool IsDebugModel { get; }
        void SaveFile(string content, string filePath);

        string LoadFile(string filePath);

        string EncryptBase64(string source);
        string DecryptBase64(string result);

        string FormatFileSize(long fileBytes);
        double GetScreenScale();

        /// <summary>
        /// The screen parameter is a WinForms Screen, while the window is a WPF Window.
        /// </summary>
        void SetWindowInScreenCenter(System.Windows.Forms.Screen screen, Window window);

        string SerializeObject(object obj);
        T DeserializeObject<T>(string json_text);

        string GetHashValue(string source);

        string ToChineseSimplified(string source);

        string ToChineseTraditional(string source);

        void CreateShortcut(string exePath, string lnkName);


        // 用来解压缩跟关闭程序
        int RunBat(string batPath, out string errors);

        /// <summary>
        /// Each argument is passed separately, and error text comes back through errors beside the
        /// int result.
        /// </summary>
        int RunCmd(IEnumerable<string> arguments, bool runAsAdmin, out string errors);

        /// <summary>
        /// These return string rather than Task, so the caller gets the response text when the call
        /// returns.
        /// </summary>
        string HttpGetAsync(HttpClient client, string url);
        string HttpPostAsync(HttpClient client, string url, string paramJson = "");
    }

}
