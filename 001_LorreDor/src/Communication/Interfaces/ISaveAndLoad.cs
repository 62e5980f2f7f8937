/*
 * File and preference storage for the app. Every file operation takes an external flag that picks
 * the storage area, and some also take flags for folders or for paths that are already complete.
 * Text can be saved with append or overwrite, then loaded whole or as a stream. Preferences are
 * plain string key and value pairs, and saving one reports success as a bool.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace LorreDor.Communication.Interfaces
{
    public interface ISaveAndLoad
    {
        Task<Boolean> CopyFileToScopedStorage(string oldFileName, string newFileName, bool isOldExternal, bool isNewExternal);
        Task SaveTextAsync(string filename, string text, bool external, bool append);
        Task<string> LoadTextAsync(string filename, bool external);
        Task<StreamReader> LoadTextStream(string filename, bool external);
        /// <summary>
        /// The isFolder flag tells the check to look for a directory and not a file.
        /// </summary>
        bool FileExists(string filename, bool external, bool isFolder);
        Task DeleteFile(string filename, bool external);
        void CreateFolder(string folderName, bool external);
        void CreateFile(String fileName, bool external);
        string[] ListFiles(string path, bool external);
        /// <summary>
        /// When pathAlreadyFull is true, the path is used as given and not joined with the storage
        /// area picked by the external flag.
        /// </summary>
        Model.File.FileInfo GetFileInfo(string path, bool external, bool pathAlreadyFull);
        string GetPreferenceValue(string key);
        bool SavePreferenceValue(string key, string value);
        Task DeleteZipIfExists(string filename, bool external);
        Task CopyFile(string oldPath, string newPath);
        bool DeletePathRecursively(string path, bool isExternal);
    }
}
