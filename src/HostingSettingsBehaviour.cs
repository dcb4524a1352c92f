/*
 * Loads and edits the hosting settings for the world about to start. Reload picks the stored
 * settings for that world or builds defaults, then fills the name, port and password fields, and
 * the setters write field edits back into SettingsHost.
 */
using Newtonsoft.Json;
using Welremex;
using Shared.Options;
using System;
using Assets.Scripts.UI.Elements;
using UnityEngine;

public class HostingSettingsBehaviour : MonoBehaviour
{
    public HostingSettingsData SettingsHost;

    //UI
    public PipInputField serverName;

    public PipInputField serverPort;

    public PipInputField serverPassword;

    public void Reload()
    {
        // The world name comes from the first queued options that exist, checked in this order:
        // load, new, workshop.
        string worldName = GameManager.QueuedLoadOptions?.WorldName ?? GameManager.QueuedNewOptions?.WorldName ?? GameManager.QueuedWorkshopOptions?.WorldName;

        if (worldName != null && SavedVariables.Get.SavedHostingSettings?.Worlds?.ContainsKey(worldName) == true)
        {
            SettingsHost = SavedVariables.Get.SavedHostingSettings.Worlds[worldName];
        }
        else
        {
            // Deserializing an empty object yields the type's defaults; the network type is then
            // set, along with a random name from "Co-op 0" to "Co-op 9999".
            SettingsHost = JSONHelper.DeserializeFromString<HostingSettingsData>("{}");
            SettingsHost.NetworkType = EServerNetworkType.SteamListen;
            SettingsHost.ServerName = $"Co-op {UnityEngine.Random.Range(0, 10000)}";
        }

        serverPassword.SetTextWithoutNotify(SettingsHost.ServerPassword);
        serverName.SetTextWithoutNotify(SettingsHost.ServerName);
        serverPort.SetTextWithoutNotify(SettingsHost.ServerGamePort.ToString());
    }

    public void SetPassword(string val)
    {
        this.SettingsHost.ServerPassword = val;
    }

    public void SetServerName(string val)
    {
        this.SettingsHost.ServerName = val;
    }

    public void SetPort(string portStr)
    {
        // Only ports 1024 to 65534 are accepted. Anything else, including text that is not a
        // number, resets the field to the current port.
        if (int.TryParse(portStr, out int port) && port > 1023 && port < 65535)
        {
            this.SettingsHost.ServerGamePort = (ushort)port;
        }
        else
        {
            this.serverPort.text = this.SettingsHost.ServerGamePort.ToString();
        }
    }

}
