/*
 * Handles text files, folders and shared preferences on Android for the shared code. Nearly every
 * path is resolved through CreatePathToFile, which joins the name to either the external storage
 * root or the app's private Personal folder. Several methods pass already absolute paths back in,
 * which still works because Path.Combine returns the second argument unchanged when it is rooted.
 * Preferences are read from and written to the default shared preferences of the current
 * MainActivity.
 */
using LorreDor.Communication.Interfaces;
using LorreDor.Model.File;
using System.Threading.Tasks;
using System;
using System.IO;
using Android.Content;
using Environment = Android.OS.Environment;
using FileInfo = LorreDor.Model.File.FileInfo;
using Stream = Android.Media.Stream;
using Android.Preferences;

namespace LorreDor.Droid {
    class SaveAndLoad : ISaveAndLoad {
        private string TAG = "SaveAndLoad";

        public async Task SaveTextAsync(string filename, string text, bool external, bool append) {
            string fileAbsolutePath = CreatePathToFile(filename, external);
            // AppendText creates the file when it is missing and adds to its end; CreateText
            // truncates any existing content.
            using (var streamWriter = ((append) ? File.AppendText(fileAbsolutePath) : File.CreateText(fileAbsolutePath))) {
                await streamWriter.WriteAsync(text);
                streamWriter.Close();
            }
        }

        public async Task<string> LoadTextAsync(string filename, bool external) {
            string fileAbsolutePath = CreatePathToFile(filename, external);
            using (StreamReader streamReader = File.OpenText(fileAbsolutePath)) {
                return await streamReader.ReadToEndAsync();
            }
        }

        /// <summary>
        /// Both checks go through File.Exists, which is false for directories.
        /// </summary>
        public bool FileExists(string filename, bool external) {
            return File.Exists(CreatePathToFile(filename, external));
        }
        
        /// <summary>
        /// Example: ("notes.txt", false) gives "&lt;Personal folder&gt;/notes.txt". If filename is
        /// already absolute, Path.Combine returns it as is and the flag has no effect.
        /// </summary>
        private string CreatePathToFile(string filename, bool external) {
            string basePath;
            if (external) {
                basePath = Environment.ExternalStorageDirectory.AbsolutePath;
            } else {
                basePath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
            }
            return Path.Combine(basePath, filename);
        }

        public async System.Threading.Tasks.Task DeleteFile(string filename, bool external) {
            string path = CreatePathToFile(filename, external);
            await Task.Run(() => File.Delete(path));
        }

        /// <summary>
        /// The file is opened synchronously before the task is returned, so a missing file throws
        /// here. The caller owns the reader and must dispose it.
        /// </summary>
        public Task<StreamReader> LoadTextStream(string filename, bool external) {
            return Task.FromResult(File.OpenText(CreatePathToFile(filename, external)));
        }

        /// <summary>
        /// Java.IO.File.Exists is also true for directories, which is why folders take this branch.
        /// </summary>
        public bool FileExists(string filename, bool external, bool isFolder) {
            if (isFolder) {
                return new Java.IO.File(CreatePathToFile(filename, external)).Exists();
            }
            return File.Exists(CreatePathToFile(filename, external));
        }

        public void CreateFolder(string folderName, bool external) {
            string path = CreatePathToFile(folderName, external);
            Java.IO.File folder = new Java.IO.File(path);
            // Mkdirs also creates any missing parent folders.
            folder.Mkdirs();
        }

        public void CreateFile(string fileName, bool external) {
            // Creates an empty file only if none exists; the handle is released at once.
            File.Open(CreatePathToFile(fileName, external), FileMode.OpenOrCreate).Dispose();
        }

        /// <summary>
        /// Returns full paths for the files in the subdir.
        /// </summary>
        public string[] ListFiles(string path, bool external) {
            var fullPath = CreatePathToFile(path, external);
            // Directory.GetFiles returns files only, with no subfolders, and the paths are
            // absolute because fullPath is.
            var files = Directory.GetFiles(fullPath);
            return files;
        }

        public FileInfo GetFileInfo(string path, bool external, bool pathAlreadyFull) {
            // When pathAlreadyFull is true the external flag is ignored.
            var fullPath = pathAlreadyFull ? path : CreatePathToFile(path, external);
            var fileInfo = new FileInfo {
                CreatedDate = File.GetCreationTime(fullPath),
                Path = fullPath,
                FileName = Path.GetFileName(fullPath)
            };

            return fileInfo;
        }

        public string GetPreferenceValue(string key) {
            ISharedPreferences prefs = PreferenceManager.GetDefaultSharedPreferences(MainActivity.CurrentActivity);
            // Gives null when the key has never been saved.
            return prefs.GetString(key, null);
        }

        public bool SavePreferenceValue(string key, string value) {
            try {
                ISharedPreferences prefs = PreferenceManager.GetDefaultSharedPreferences(MainActivity.CurrentActivity);
                var editor = prefs.Edit();
                editor.PutString(key, value);
                // Apply updates the in-memory preferences at once and writes them to disk in the
                // background, so true means the write was queued, not that it was stored.
                editor.Apply();
                return true;
            } catch (Exception e) {
                return false;
            }
        }

        public async Task DeleteZipIfExists(string filename, bool external) {
            var filePath = CreatePathToFile(Constants.DefaultPath + filename, external);
            // filePath is already absolute, so the hard-coded external flag here does not change
            // which file is checked or deleted.
            if (FileExists(filePath, true, false)) {
                await DeleteFile(filePath, true);
            }
        }

        /// <summary>
        /// Android 10: Copies user selected file to app scoped storage as preparation to unzip it.
        /// Android 11: Copies file from internal storage folder to external.
        /// </summary>
        public async Task<bool> CopyFileToScopedStorage(string oldFileName, string newFileName, bool isOldExternal, bool isNewExternal) {
            try {
                var oldPath = CreatePathToFile(oldFileName, isOldExternal);
                // oldPath is absolute at this point, so the second CreatePathToFile call inside
                // FileExists returns it unchanged.
                if (!FileExists(oldPath, isOldExternal)) {
                    // no file, so skip
                    return true;
                }
                var newPath = CreatePathToFile(newFileName, isNewExternal);
                await CopyFile(oldPath, newPath);
                return true;
            } catch (Exception e) {
                await App.Logger.Error(TAG, "Error copying file to scoped storage.", e);
                return false;
            }
        }

        public async System.Threading.Tasks.Task CopyFile(string oldPath, string newPath) {
            // The copy runs on a thread-pool thread, and overwrite is true, so an existing target
            // file is replaced.
            await Task.Run(() => System.IO.File.Copy(oldPath, newPath, true));
        }

        /// <summary>
        /// Deletes a file or folder.
        /// </summary>
        public bool DeletePathRecursively(string path, bool isExternal) {
            var fullPath = "";
            try {
                fullPath = CreatePathToFile(path, isExternal);
                if (Directory.Exists(fullPath)) {
                    var files = Directory.GetFileSystemEntries(fullPath);
                    foreach (var file in files) {
                        // Each entry is an absolute path, so CreatePathToFile returns it as it is
                        // during the recursion.
                        DeletePathRecursively(file, isExternal);
                    }
                    // Non-recursive Delete only removes an empty directory, which is why the files
                    // and subfolders go first.
                    Directory.Delete(fullPath);
                } else if (File.Exists(fullPath)) {
                    File.Delete(fullPath);
                }
            } catch (Exception e) {
                // Any failure gives false, and nothing already deleted is restored.
                return false;
            }
            return true;
        }
    }
}
