using System;
using System.IO;
using System.Xml;
using Android.App;
using Android.Content;
using Android.Util;
using Java.Lang;
using Symbol.XamarinEMDK;
using static Symbol.XamarinEMDK.EMDKResults;
using static Symbol.XamarinEMDK.EMDKManager;
using static Symbol.XamarinEMDK.ProfileManager;

/// <summary>
/// Construction only requests the EMDK manager. The profile is applied later in OnOpened, when the
/// EMDK reports it is ready.
/// </summary>
public class EMDKWrapper : Java.Lang.Object, EMDKManager.IEMDKListener
{
    /// <summary>
    /// ProcessProfile applies the profile under this exact name.
    /// </summary>
    private string mProfileName = "FrontmanFind";

    private EMDKManager emdkManager = null;
    private ProfileManager mProfileManager = null;
    private static string TAG = "EMDKWrapper";

    public EMDKWrapper(Context appContext)
    {
        //Acquire the EMDK manager object
        var emdkResults = EMDKManager.GetEMDKManager(Android.App.Application.Context, this);
        //Check the return status of getEMDKManager
        if (emdkResults.StatusCode != EMDKResults.STATUS_CODE.Success)
        {
            // On failure, OnOpened never runs, so no profile is applied and emdkManager stays
            // null.
            Log.Debug(TAG, "Failed to request EMDKManager...");
        }
    }

    /// <summary>
    /// Both OnClosed and Dispose null the manager after release, so whichever runs second does
    /// nothing.
    /// </summary>
    public void OnClosed()
    {
        //This callback will be issued when the EMDK closes unexpectedly.
        if (emdkManager != null)
        {
            //Clean up the objects created by EMDK manager
            emdkManager.Release();
            emdkManager = null;
        }
    }

    public void OnOpened(EMDKManager p0)
    {
        // This callback will be issued when the EMDK is ready to use.
        emdkManager = p0;

        //Call processProfile with profile name and SET flag to create the profile.
        string[] modifyData = new string[1];
        string statusString = "";

        mProfileManager = (ProfileManager)emdkManager.GetInstance(EMDKManager.FEATURE_TYPE.Profile);
        EMDKResults results = null;

        //Apply the profile
        if (mProfileManager != null)
        {
            // If the Profile feature is unavailable, results stays null and is reported below as
            // null results.
            results = mProfileManager.ProcessProfile(mProfileName, PROFILE_FLAG.Set, modifyData);
        }

        //Check the return status of processProfile
        if (results == null)
        {
            statusString = "EMDK results are null";
        }
        else if ((results.StatusCode == STATUS_CODE.Success))
        {
            statusString = "Profile processed succesfully";
        }
        else if ((results.StatusCode == STATUS_CODE.CheckXml))
        {
            //This is triggered when the xml has some error. Parse the statusString to identify the parm and characteristic in error
            using (var reader = XmlReader.Create(new StringReader(results.StatusString)))
            {
                string SubMessage = "Status:\n\n";

                while (reader.Read())
                {
                    if ((reader.NodeType == XmlNodeType.Element))
                    {
                        switch (reader.Name)
                        {
                            case "parm-error":
                                SubMessage += "Parm Error:\n";
                                SubMessage += reader.GetAttribute("name") + " - ";
                                SubMessage += reader.GetAttribute("desc") + "\n\n";
                                break;
                            case "characteristic-error":
                                SubMessage += "characteristic Error:\n";
                                SubMessage += reader.GetAttribute("type") + " - ";
                                SubMessage += reader.GetAttribute("desc") + "\n\n";
                                break;
                        }
                    }
                }

                // A CheckXml result with no error elements is still treated as applied
                // successfully.
                if (SubMessage == "Status:\n\n")
                {
                    //The XML has no parm-error or characteristic-error.
                    statusString = "Status: Profile applied successfully ...";
                }
                else
                {
                    statusString = SubMessage;
                }
            }
        }
        else
        {
            statusString = "Something wrong on processing the profile";
        }

        // The outcome is only logged at Debug level; callers get no success or failure signal.
        Log.Debug(TAG, statusString);
    }

    public void Dispose()
    {
        if (emdkManager != null)
        {
            //Clean up the objects created by EMDK manager
            emdkManager.Release();
            emdkManager = null;
        }
    }
}
