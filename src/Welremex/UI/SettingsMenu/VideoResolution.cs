/*
 * Lists the screen sizes a dropdown may offer and applies the chosen one to
 * SettingsVideo.ScreenResolution. RemakeList, run once from Start, merges the sizes Unity reports
 * with a fixed table, drops duplicates, sorts them largest first, keeps those that fit the main
 * display and preselects the current screen size. The dropdown is interactable only while
 * SettingsVideo.FullScreen is true, and when that turns on, Update applies the entry already
 * shown.
 */
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts.UI.Elements;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Welremex.UI.SettingsMenu
{
	public class VideoResolution : MonoBehaviour
	{
		/// <summary>
		/// Fixed sizes offered on top of Screen.resolutions; entries larger than the display or
		/// smaller than 1024 wide or 720 high are filtered out in RemakeList.
		/// </summary>
		private static List<Vector2Int> additionalResolutions;

		/// <summary>
		/// Filtered, sorted sizes in dropdown order, so a dropdown index is also an index into this
		/// list.
		/// </summary>
		private readonly List<Vector2Int> supportedResolutions = new List<Vector2Int>();

		static VideoResolution()
		{
			var resolutions = new List<Vector2Int>();
			resolutions.Add(new Vector2Int(10240, 4320));
			resolutions.Add(new Vector2Int(8192, 4608));
			resolutions.Add(new Vector2Int(8192, 8192));
			resolutions.Add(new Vector2Int(7680, 4800));
			resolutions.Add(new Vector2Int(7680, 4320));
			resolutions.Add(new Vector2Int(6400, 4800));
			resolutions.Add(new Vector2Int(6400, 4096));
			resolutions.Add(new Vector2Int(5120, 4096));
			resolutions.Add(new Vector2Int(5120, 3200));
			resolutions.Add(new Vector2Int(5120, 2880));
			resolutions.Add(new Vector2Int(5120, 2160));
			resolutions.Add(new Vector2Int(4500, 3200));
			resolutions.Add(new Vector2Int(4096, 3072));
			resolutions.Add(new Vector2Int(4096, 2304));
			resolutions.Add(new Vector2Int(3840, 2400));
			resolutions.Add(new Vector2Int(3840, 2160));
			resolutions.Add(new Vector2Int(3440, 1440));
			resolutions.Add(new Vector2Int(3200, 2400));
			resolutions.Add(new Vector2Int(3200, 2048));
			resolutions.Add(new Vector2Int(3200, 1800));
			resolutions.Add(new Vector2Int(2880, 1800));
			resolutions.Add(new Vector2Int(2880, 900));
			resolutions.Add(new Vector2Int(2800, 2100));
			resolutions.Add(new Vector2Int(2736, 1824));
			resolutions.Add(new Vector2Int(2732, 2048));
			resolutions.Add(new Vector2Int(2560, 2048));
			resolutions.Add(new Vector2Int(2560, 1920));
			resolutions.Add(new Vector2Int(2560, 1800));
			resolutions.Add(new Vector2Int(2560, 1700));
			resolutions.Add(new Vector2Int(2560, 1600));
			resolutions.Add(new Vector2Int(2560, 1440));
			resolutions.Add(new Vector2Int(2560, 1080));
			resolutions.Add(new Vector2Int(2538, 1080));
			resolutions.Add(new Vector2Int(2304, 1728));
			resolutions.Add(new Vector2Int(2304, 1440));
			resolutions.Add(new Vector2Int(2160, 1440));
			resolutions.Add(new Vector2Int(2048, 1536));
			resolutions.Add(new Vector2Int(2048, 1280));
			resolutions.Add(new Vector2Int(2048, 1152));
			resolutions.Add(new Vector2Int(1920, 1440));
			resolutions.Add(new Vector2Int(1920, 1400));
			resolutions.Add(new Vector2Int(1920, 1280));
			resolutions.Add(new Vector2Int(1920, 1200));
			resolutions.Add(new Vector2Int(1920, 1080));
			resolutions.Add(new Vector2Int(1856, 1392));
			resolutions.Add(new Vector2Int(1800, 1440));
			resolutions.Add(new Vector2Int(1792, 1344));
			resolutions.Add(new Vector2Int(1776, 1000));
			resolutions.Add(new Vector2Int(1768, 992));
			resolutions.Add(new Vector2Int(1680, 1050));
			resolutions.Add(new Vector2Int(1600, 1280));
			resolutions.Add(new Vector2Int(1600, 1200));
			resolutions.Add(new Vector2Int(1600, 1024));
			resolutions.Add(new Vector2Int(1600, 900));
			resolutions.Add(new Vector2Int(1600, 768));
			resolutions.Add(new Vector2Int(1440, 1080));
			resolutions.Add(new Vector2Int(1440, 1024));
			resolutions.Add(new Vector2Int(1440, 960));
			resolutions.Add(new Vector2Int(1440, 900));
			resolutions.Add(new Vector2Int(1400, 1050));
			resolutions.Add(new Vector2Int(1366, 768));
			resolutions.Add(new Vector2Int(1334, 750));
			resolutions.Add(new Vector2Int(1280, 1024));
			resolutions.Add(new Vector2Int(1280, 960));
			resolutions.Add(new Vector2Int(1280, 854));
			resolutions.Add(new Vector2Int(1280, 800));
			resolutions.Add(new Vector2Int(1280, 768));
			resolutions.Add(new Vector2Int(1280, 720));
			resolutions.Add(new Vector2Int(1152, 900));
			resolutions.Add(new Vector2Int(1152, 864));
			resolutions.Add(new Vector2Int(1152, 768));
			resolutions.Add(new Vector2Int(1152, 720));
			resolutions.Add(new Vector2Int(1024, 768));
			additionalResolutions = resolutions;
		}
		private void Start()
		{
			RemakeList();
		}

		private void Update()
		{
			// Acts only when the fullscreen state differs from the dropdown's interactable flag,
			// not on every frame.
			if (GetComponent<PipDropdown>().interactable != SettingsVideo.FullScreen)
			{
				if (SettingsVideo.FullScreen)
				{
					// Pushes the displayed size into the settings as fullscreen turns on, before
					// the dropdown becomes usable.
					SetIndex(GetComponent<PipDropdown>().value);
				}
				GetComponent<PipDropdown>().interactable = SettingsVideo.FullScreen;
			}
		}

		private void RemakeList()
		{
			supportedResolutions.Clear();
			// Stays -1 when the current screen size is not among the kept sizes.
			int selectedIndex = -1;
			// The HashSet collapses Screen.resolutions entries that differ only in refresh rate,
			// since Vector2Int keeps width and height alone, as well as any overlap with the fixed
			// table. OrderByDescending is a stable sort, so sorting by height and then by width
			// yields width descending with ties in height descending: 2560x1600 comes before
			// 2560x1440, and both before 1920x1200.
			List<Vector2Int> sortedResolutions = new HashSet<Vector2Int>(
				Screen.resolutions
				.Select(delegate(Resolution res)
				{
					return new Vector2Int(res.width, res.height);
				}).Concat(additionalResolutions))
				.ToList()
				.OrderByDescending(delegate(Vector2Int res)
				{
					return res.y;
				}).OrderByDescending(delegate(Vector2Int res)
				{
					return res.x;
				})
				.ToList();
			for (int i = 0; i < sortedResolutions.Count; i++)
			{
				Vector2Int resolution = sortedResolutions[i];
				// Keeps sizes from 1024 wide and 720 high up to the main display's native size; on
				// a 1920x1080 display 2560x1440 is dropped while 1280x720 stays.
				if (resolution.x >= 1024 && resolution.x <= Display.main.systemWidth && resolution.y >= 720 && resolution.y <= Display.main.systemHeight)
				{
					// Records the position the current size will take in supportedResolutions,
					// which is also its dropdown index.
					if (resolution.x == Screen.width && resolution.y == Screen.height && selectedIndex == -1)
					{
						selectedIndex = supportedResolutions.Count;
					}
					supportedResolutions.Add(resolution);
				}
			}
			List<TMP_Dropdown.OptionData> options = new List<TMP_Dropdown.OptionData>(supportedResolutions.Count);
			for (int j = 0; j < supportedResolutions.Count; j++)
			{
				Vector2Int resolution = supportedResolutions[j];
				options.Add(new TMP_Dropdown.OptionData($"{resolution.x}x{resolution.y}"));
			}
			GetComponent<PipDropdown>().options = options;
			// Set after the options so the index refers to the new list.
			GetComponent<PipDropdown>().value = selectedIndex;
		}

		public void SetIndex(int newIndex)
		{
			// newIndex must lie within supportedResolutions; it is the dropdown's index into the
			// list built by RemakeList.
			SettingsVideo.ScreenResolution = supportedResolutions[newIndex];
		}
	}
}
