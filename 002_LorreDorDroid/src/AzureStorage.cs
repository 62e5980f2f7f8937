/*
 * Packs the app's log folder and SQLite database files into one zip under the documents folder and
 * uploads it as a blob to Azure Storage. CreateBackupZip builds the archive, then hands its path
 * to UploadToAzure. Both catch every exception, log its message and return false, so a caller only
 * sees true when the zip was built and the upload finished.
 */
using Android.Util;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using LorreDor.Communication.Interfaces;
using System;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;

namespace LorreDor.Droid
{
    class AzureStorage : IAzureStorage
    {
        private static string TAG = "AzureStorage";
        /// <summary>
        /// Expression-bodied, so the environment variable is read again on every access; the
        /// literal after ?? applies only when the variable is unset.
        /// </summary>
        private static string _storageBlobConnectionString => System.Environment.GetEnvironmentVariable("AZURE_STORAGE_CONNECTION_STRING") ?? "DefaultEndpointsProtocol=https;AccountName=<storage-account-name>;AccountKey=<storage-account-key>;EndpointSuffix=core.windows.net";
        private const string _blobContainerName = "find-mobile-tech-dump";

        public async Task<bool> CreateBackupZip(string zipName, bool external)
        {
            string folderPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments) + "/";
            // The -wal and -shm files hold SQLite write-ahead log state, so they are zipped with
            // the main file to keep changes not yet checkpointed into it.
            string SQLitePath = folderPath + Constants.DefaultPath + "finddb.sqlite";
            string walPath = folderPath + Constants.DefaultPath + "finddb.sqlite-wal";
            string shmPath = folderPath + Constants.DefaultPath + "finddb.sqlite-shm";
            string LogPath = folderPath + Constants.LogPath;
            string ZipPath = folderPath + Constants.DefaultPath + zipName;

            try
            {
                // Log in this context is a folder with crash and any other exception logs
                if (Directory.Exists(LogPath))
                {
                    // Runs first and creates the zip; CreateFromDirectory throws if a file already
                    // exists at ZipPath, which lands in the catch and returns false.
                    ZipFile.CreateFromDirectory(LogPath, ZipPath);
                }

                // Update mode opens the zip just made, or creates it when there was no log folder,
                // so the database files are appended either way.
                using (ZipArchive archive = ZipFile.Open(ZipPath, ZipArchiveMode.Update))
                {
                    if (File.Exists(SQLitePath))
                    {
                        archive.CreateEntryFromFile(SQLitePath, Path.GetFileName(SQLitePath));
                    }

                    if (File.Exists(walPath))
                    {
                        archive.CreateEntryFromFile(walPath, Path.GetFileName(walPath));
                    }

                    if (File.Exists(shmPath))
                    {
                        archive.CreateEntryFromFile(shmPath, Path.GetFileName(shmPath));
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(TAG, e.Message);
                return false;
            }
            return await UploadToAzure(ZipPath, zipName);
        }

        private async Task<bool> UploadToAzure(string ZipPath, string zipName)
        {
            try
            {
                BlobClientOptions options = new BlobClientOptions(BlobClientOptions.ServiceVersion.V2023_11_03);

                options.Diagnostics.IsLoggingEnabled = false;

                BlobContainerClient containerClient = new BlobContainerClient(_storageBlobConnectionString, _blobContainerName, options);
                // Create the container if it does not exist
                containerClient.CreateIfNotExists();

                // Get a reference to a blob
                BlobClient blobClient = containerClient.GetBlobClient(zipName);

                using (FileStream uploadFileStream = File.OpenRead(ZipPath))
                {
                    // Passing true overwrites any blob with the same name in the container.
                    await blobClient.UploadAsync(uploadFileStream, true);
                    uploadFileStream.Close();
                }
            }
            catch (Exception e)
            {
                Log.Error(TAG, e.Message);
                return false;
            }

            return true;
        }
    }
}
