/*
 * Platform device services: identity, app and OS version, model, screen size and app close.
 * Storage, camera and Bluetooth permissions each have a request call and bool checks for granted
 * and rejected; the requests return void, so callers re-check the state through those queries.
 */
using LorreDor.Model.Custom;

namespace LorreDor.Helpers
{
    public interface IDeviceInfo
    {
        string GetDeviceId();
        void CloseApp();
        AppVersion GetAppVersion();
        string GetDeviceModel();
        string GetOSVersion();
        ScreenResolution GetScreenResolution();
        bool IsStoragePermissionGiven();
        bool IsCameraPermissionGiven();
        void RequestStoragePermissions();
        void RequestCameraPermissions();
        bool IsStoragePermissionRejected();
        bool IsCameraPermissionRejected();
        bool OpenApplicationSettings();
        void RequestBluetoothPermissions();
        bool IsBluetoothConnectPermissionGiven();
        bool IsBluetoothConnectPermissionRejected();
    }
}
