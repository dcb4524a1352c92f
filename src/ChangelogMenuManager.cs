/*
 * Shows one changelog text file at a time, chosen from an ordered list of version names that is
 * read on each enable. It opens on the last listed entry unless QueuedLog names an entry in the
 * list; that name is used once and then cleared. The increase and decrease methods step to
 * neighbouring entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine;

public class ChangelogMenuManager : MonoBehaviour
{
    public TextMeshProUGUI changelogText;
    private int index = -1;
    private List<string> versionIndex;
    public static string QueuedLog;

    private void OnEnable ()
    {
        versionIndex = Welremex.JSONHelper.Deserialize<List<string>>("gamedata/changelogs/index.json");
        int setIndex = versionIndex.Count - 1;
        if (QueuedLog != null)
        {
            for (int i = 0; i < versionIndex.Count; i++)
            {
                if (string.Equals(versionIndex[i], QueuedLog))
                {
                    setIndex = i;
                    QueuedLog = null;
                    break;
                }
            }
        }
        SetIndex(setIndex);
    }

    private void SetIndex (int i)
    {
        // Steps past either end stop there. With five entries at index 4, IncreaseIndex asks for
        // 5, which clamps to 4, so nothing is reloaded.
        i = Mathf.Clamp(i, 0, versionIndex.Count - 1);
        // Skips the file read when the index is unchanged; index starts at -1, so a fresh menu
        // loads whichever entry it opens on.
        if (i != index)
        {
            index = i;
            var version = versionIndex[i];
            string changelog = File.ReadAllText("gamedata/changelogs/" + version + ".txt");
            changelogText.text = changelog;
        }
    }

    public void IncreaseIndex ()
    {
        SetIndex(index + 1);
    }

    public void DecreaseIndex ()
    {
        SetIndex(index - 1);
    }
}
