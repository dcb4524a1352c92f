/*
 * Edits and uploads a Steam Workshop item update from the main menu's content manager. SetActive
 * starts an update handle for the chosen item and resets the form. The content-type dropdown
 * (SetContentIndex) then switches between a mod-folder picker and a savegame picker, and each
 * input setter re-checks whether Submit may be pressed. StartSubmit sends content, tags, preview
 * and changelog through that handle and registers the result callback on Manager, while Update
 * polls the upload progress into a slider each frame. OnDisable cancels any pending callback and
 * clears the spawned list rows, so the next SetActive starts from an empty form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;
using Welremex;
using Welremex.Helpers;
using Welremex.Threading;
using Welremex.UI.Localization;
using Shared.Options;
using Shared.UI.Localization;
using Shared.WorldConverting;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ColonySurvival.Client.Scenes.MainMenu.Base
{
	public class ContentEditor : MonoBehaviour
	{
		/// <summary>
		/// Workshop category tags. Dropdown index i maps to Tags[i - 1], so index 0 means no type
		/// is chosen and index 6 is the "World" entry that switches to the savegame picker.
		/// </summary>
		static string[] Tags = new[] { "Miscellaneous", "Texture Pack", "Item Pack", "Complete Overhaul", "Utilities", "World" };

		public RectTransform PathListParent;
		public GameObject PathItemPrototype;
		public RectTransform WorldListParent;
		public GameObject WorldListPrototype;
		public TextMeshProUGUI Header;
		public TextMeshProUGUI ActivePath;
		public TMP_InputField ChangelogField;
		public TMP_InputField ThumbnailPathField;
		public GameObject ContentModInfo;
		public GameObject ContentWorldInfo;
		public TextMeshProUGUI ScenarioSelectedWorld;
		public TMP_InputField ScenarioNameInput;
		public TMP_InputField ScenarioDescriptionInput;

		public Button[] BackButtons;
		public Button SubmitButton;
		public TextMeshProUGUI UpdateStateDescription;
		public Slider UpdateStateSlider;

		public TMP_Dropdown ContentTypeDropdown;
		public ContentManager Manager;

		/// <summary>
		/// Details of the item being edited; SetContentIndex(-1) reads its tag string to preselect
		/// the dropdown.
		/// </summary>
		private SteamUGCDetails_t activeDetails;
		/// <summary>
		/// Handle from SteamUGC.StartItemUpdate in SetActive; every SteamUGC setter in StartSubmit
		/// and the progress poll in Update use it.
		/// </summary>
		private UGCUpdateHandle_t updateHandle;
		private string changeLog;
		private string contentPath;
		private string queuedThumbnail;

		/// <summary>
		/// Tags sent with the update: the chosen category followed by VERSION_TAG, rebuilt on every
		/// SetContentIndex call.
		/// </summary>
		private readonly List<string> queuedTags = new List<string>();

		/// <summary>
		/// Current dropdown index: 0 disables submitting, 6 selects a world upload, and 1 to 5
		/// select a folder upload.
		/// </summary>
		private int contentType;

		private string scenarioName;
		private string scenarioDescription;
		private string scenarioContentPath;

		private const string VERSION_TAG = "0.9+";
		private const uint STEAM_APP_ID = 0; // Steam app id placeholder

		/// <summary>
		/// Resets the editor when it is hidden. The pending submit callback is cancelled, and the
		/// back buttons that StartSubmit locked are made usable again.
		/// </summary>
		void OnDisable()
		{
			activeDetails = new SteamUGCDetails_t();
			ClearModInfoList();
			ClearWorldList();
			
			Manager.Callbacks.SubmitResult.Cancel();
			
			UpdateStateSlider.gameObject.SetActive(false);
			foreach (var button in BackButtons)
				button.interactable = true;
		}

		void Update()
		{
			// Progress is polled only while a submit callback is pending.
			if (Manager.Callbacks.SubmitResult.IsActive())
			{
				var state = SteamUGC.GetItemUpdateProgress(updateHandle, out ulong processed, out ulong total);

				// An invalid status hides the progress UI instead of leaving a stale value on
				// screen.
				if (state is EItemUpdateStatus.k_EItemUpdateStatusInvalid)
				{
					UpdateStateSlider.gameObject.SetActive(false);
					UpdateStateDescription.SetText((string)null);
					return;
				}

				// Any status not listed here throws.
				string description = state switch
				{
					EItemUpdateStatus.k_EItemUpdateStatusCommittingChanges => Locale.GetTranslationFormat(
						"contentmanager.statecommittingchanges", processed, total),
					EItemUpdateStatus.k_EItemUpdateStatusPreparingConfig => Locale.GetTranslationFormat(
						"contentmanager.statepreparingconfig", processed, total),
					EItemUpdateStatus.k_EItemUpdateStatusPreparingContent => Locale.GetTranslationFormat(
						"contentmanager.statepreparingcontent", processed, total),
					EItemUpdateStatus.k_EItemUpdateStatusUploadingContent => Locale.GetTranslationFormat(
						"contentmanager.stateuploadingcontent", processed, total),
					EItemUpdateStatus.k_EItemUpdateStatusUploadingPreviewFile => Locale.GetTranslationFormat(
						"contentmanager.stateuploadingpreview", processed, total),
					_ => throw new ArgumentOutOfRangeException("result", state,
						"Unexpected item progress state")
				};

				UpdateStateSlider.gameObject.SetActive(true);
				// Fraction of work done, guarded against division by zero; for example, 50 of 200
				// gives 0.25.
				UpdateStateSlider.value = total == 0 ? 0 : (float) ((double) processed / total);
				UpdateStateDescription.SetText(description);
			}
		}

		/// <summary>
		/// Applies a dropdown index; -1 means infer it from the item's existing first tag. For
		/// example, tags "World,0.9+" give tag "World" at Tags index 5, so i becomes 6. An unknown
		/// first tag, or an empty or null tag string that makes the indexing throw, leaves i at -1
		/// and falls back to Tags[0], and i is then raised to 0 (no type). Explicit indexes pick
		/// Tags[i - 1] clamped into range, so 0 also yields Tags[0].
		/// </summary>
		public void SetContentIndex(int i)
		{
			string tag;
			
			if (i == -1)
			{
				try
				{
					tag = activeDetails.m_rgchTags.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)[0];

					bool found = false;
					for (int j = 0; j < Tags.Length; j++)
					{
						if (Tags[j].Equals(tag))
						{
							i = j + 1;
							found = true;
							break;
						}
					}

					if (!found) tag = Tags[0];
				}
				catch (Exception)
				{
					tag = Tags[0];
				}
			}
			else tag = Tags[Welremex.Math.Clamp(i-1,0,Tags.Length-1)];
			
			// Only -1 with no matching tag reaches this point negative.
			if (i < 0) i = 0;
			
			if (i == 0)
			{
				ClearModInfoList();
				ClearWorldList();
				ContentModInfo.SetActive(false);
				ContentWorldInfo.SetActive(false);
				SetContentFolder(null, null);
			}
			else if (i == 6)
			{
				// The list is filled only when the panel becomes visible, so reselecting World
				// does not duplicate rows.
				if (!ContentWorldInfo.activeSelf)
				{
					ContentWorldInfo.SetActive(true);
					FillWorldList();
				}
				ClearModInfoList();
				ContentModInfo.SetActive(false);
			}
			else
			{
				if (!ContentModInfo.activeSelf)
				{
					ContentModInfo.SetActive(true);
					FillModInfoList();
				}
				ClearWorldList();
				ContentWorldInfo.SetActive(false);
			}

			
			queuedTags.Clear();
			queuedTags.Add(tag);
			queuedTags.Add(VERSION_TAG);
			
			// Set without notify, so the dropdown's own change event does not call back into this
			// method.
			ContentTypeDropdown.SetValueWithoutNotify(i);
			contentType = i;
			UpdateSubmitButtonInteractable();
		}

		public void SetScenarioName(string name)
		{
			ScenarioNameInput.SetTextWithoutNotify(name);
			scenarioName = name;
			
			UpdateSubmitButtonInteractable();
		}

		public void SetScenarioDescription(string description)
		{
			ScenarioDescriptionInput.SetTextWithoutNotify(description);
			scenarioDescription = description;
			
			UpdateSubmitButtonInteractable();
		}

		/// <summary>
		/// Records the savegame folder picked from the world list; the label shows the path after
		/// the localized "selected" text.
		/// </summary>
		private void SetScenarioContent(string path)
		{
			ScenarioSelectedWorld.SetText(Locale.GetTranslation("general.selected") + " " + path);
			scenarioContentPath = path;
			
			UpdateSubmitButtonInteractable();
		}

		/// <summary>
		/// Must run before StartSubmit because it creates the update handle. activeDetails is
		/// assigned before SetContentIndex(-1), which reads its tags. Every setter then clears its
		/// input, so no value from a previous item carries over.
		/// </summary>
		public void SetActive(SteamUGCDetails_t details)
		{
			updateHandle = SteamUGC.StartItemUpdate(new AppId_t(STEAM_APP_ID), details.m_nPublishedFileId);

			activeDetails = details;
			ChangelogField.text = null;
			SetContentFolder(null, null);
			SubmitChangelog(null);
			gameObject.SetActive(true);
			SetContentIndex(-1);
			SubmitThumbnailPath(null);
			SetScenarioContent(null);
			SetScenarioName(null);
			SetScenarioDescription(null);
			Header.SetText(Locale.GetTranslationFormat("contentmanager.contenteditheader",
				string.IsNullOrWhiteSpace(details.m_rgchTitle) ? "Untitled workshop item" : details.m_rgchTitle));
		}

		/// <summary>
		/// Lists savegame folders that contain both world.sqlite3 and worldconfig.json. The
		/// existence checks run in parallel, so additions to the shared list are locked, and the
		/// rows are then spawned sorted descending by path. The scenario name and description are
		/// cleared afterwards, even when listing failed.
		/// </summary>
		public void FillWorldList()
		{
			try
			{
				string[] folderPaths = Directory.GetDirectories("gamedata/savegames/");

				var results = new List<string>();
				
				folderPaths
					.AsParallel()
					.ForAll(directory =>
						{
							if (File.Exists(directory + "/world.sqlite3") && File.Exists(directory + "/worldconfig.json"))
							{
								lock (results)
								{
									results.Add(directory);
								}
							}
						}
					);

				foreach (var path in results.OrderByDescending(str=>str))
				{
					SpawnItem(path);
				}
			}
			catch (Exception e)
			{
				Log.WriteException("Exception loading content options:", e);
			}

			void SpawnItem(string path)
			{
				// Child 0 of the prototype is the select button and child 1 is the label showing
				// the folder name.
				var go = Instantiate(WorldListPrototype, WorldListParent);
				go.SetActive(true);
				go.transform.GetChild(0).GetComponent<Button>().onClick
					.AddListener(() => SetScenarioContent(path));
				go.transform.GetChild(1).GetComponent<TextMeshProUGUI>()
					.SetText(Path.GetFileNameWithoutExtension(path));
			}
			
			SetScenarioName(null);
			SetScenarioDescription(null);
		}

		/// <summary>
		/// Finds every modInfo.json below gamedata/mods. Each row shows the folder relative to the
		/// mods folder, while clicking it stores the absolute folder as the upload content.
		/// </summary>
		public void FillModInfoList()
		{
			try
			{
				string modsFolder = Path.Combine(Environment.CurrentDirectory, "gamedata/mods/");
				foreach (string path in Directory.EnumerateFiles(modsFolder,
					"modInfo.json", SearchOption.AllDirectories))
				{
					string separatedModInfoFilepath = IOHelper.SimplifyRelativeDirectory(path, modsFolder);
					string dirPath = Path.GetDirectoryName(separatedModInfoFilepath);
					var go = Instantiate(PathItemPrototype, PathListParent);
					go.SetActive(true);
					go.transform.GetChild(0).GetComponent<Button>().onClick
						.AddListener(() => SetContentFolder(dirPath, Path.GetDirectoryName(path)));
					go.transform.GetChild(1).GetComponent<TextMeshProUGUI>().SetText(dirPath);
				}
			}
			catch (Exception e)
			{
				Log.WriteException("Exception loading content options:", e);
			}
		}

		public void SubmitChangelog(string str)
		{
			changeLog = str;
			UpdateSubmitButtonInteractable();
		}

		public void SubmitThumbnailPath(string path)
		{
			// Blank or nonexistent paths drop any queued thumbnail and clear the field, so no
			// preview is set on submit.
			if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
			{
				queuedThumbnail = null;
				ThumbnailPathField.SetTextWithoutNotify("");
			}
			else queuedThumbnail = path;
		}

		/// <summary>
		/// World uploads return early, without submitting, when no upload folder could be prepared;
		/// other types upload contentPath directly. On completion the result is logged and the
		/// manager is sent back to its menus, whether or not the upload succeeded.
		/// </summary>
		public void StartSubmit()
		{
			if (contentType == 6)
			{
				if (!TryPrepareWorldSave())
					return;
			}
			else
			{
				SteamUGC.SetItemContent(updateHandle, contentPath);
			}

			SteamUGC.SetItemTags(updateHandle, queuedTags);

			if (queuedThumbnail != null)
			{
				SteamUGC.SetItemPreview(updateHandle, queuedThumbnail);
			}
			
			Manager.Callbacks.SubmitResult.Set(SteamUGC.SubmitItemUpdate(updateHandle, changeLog), (result, error) =>
			{
				if (error)
				{
					Log.WriteError("IO error submitting item update");
				}
				else if (result.m_eResult != EResult.k_EResultOK)
				{
					Log.WriteError($"Error submitting item update: {result.m_eResult}");
				}
				else
				{
					Log.Write($"Submit item result: {result.m_eResult}");
				}
				
				ContentModInfo.SetActive(false);
				ContentWorldInfo.SetActive(false);
				Manager.ResetMenus();
			});

			// Builds a separate upload folder. It picks a random numeric name under the temp
			// path's pip_cs_cache, retrying up to 100 times when the name exists or creation
			// throws. It then copies the world there and runs
			// MultiplayerTypeConverter.PlayMultiplayerAsSingleplayer with Normal difficulty and
			// the current Steam user's ID. Finally it writes scenarioInfo.json with the scenario
			// name and description and sets that folder as the item content. The savegame folder
			// itself is left untouched.
			bool TryPrepareWorldSave()
			{
				var worldDirectory = new DirectoryInfo(scenarioContentPath);
				if (!worldDirectory.Exists)
				{
					return false;
				}

				DirectoryInfo tempDirectory = null;

				int attempts = 0;
				while (tempDirectory == null && attempts++ < 100)
				{
					string name = UnityEngine.Random.Range(0, int.MaxValue).ToString();
					tempDirectory = new DirectoryInfo(Path.Combine(Path.GetTempPath(), "pip_cs_cache", name));
					if (tempDirectory.Exists)
					{
						tempDirectory = null;
						continue;
					}

					try
					{
						tempDirectory.Create();
					}
					catch (Exception)
					{
						tempDirectory = null;
					}
				}

				if (tempDirectory == null)
				{
					return false;
				}

				IOHelper.CopyDirectory(worldDirectory, tempDirectory, true);
				var converter = new MultiplayerTypeConverter(tempDirectory.FullName, EDifficultySetting.Normal);
				converter.PlayMultiplayerAsSingleplayer(SteamUser.GetSteamID());
				
				string scenarioFile = Path.Combine(tempDirectory.FullName, "scenarioInfo.json");
				JObject content = new JObject();
				content.Add("name", scenarioName);
				content.Add("description", scenarioDescription);
				JSONHelper.SerializeToken(scenarioFile, content);

				SteamUGC.SetItemContent(updateHandle, tempDirectory.FullName);

				return true;
			}

			// The submit callback is now active, so this disables Submit; the back buttons stay
			// locked until OnDisable.
			UpdateSubmitButtonInteractable();
			Welremex.Log.Write("Submitting item...");
			foreach (var button in BackButtons)
				button.interactable = false;
		}

		private void ClearWorldList()
		{
			int children = WorldListParent.childCount;
			// Walks the children from the last index down; Destroy is deferred, so the count is
			// taken once up front.
			while (children-- > 0)
			{
				Object.Destroy(WorldListParent.GetChild(children).gameObject);
			}
		}

		private void ClearModInfoList()
		{
			int children = PathListParent.childCount;
			while (children-- > 0)
			{
				Object.Destroy(PathListParent.GetChild(children).gameObject);
			}
		}

		/// <summary>
		/// A null relative path clears the selection. Otherwise the relative path is shown, while
		/// the absolute path is what gets uploaded.
		/// </summary>
		private void SetContentFolder(string relativeDirPath, string absolutePath)
		{
			if (relativeDirPath == null)
			{
				ActivePath.SetText(Locale.GetTranslation("contentmanager.nocontentpath"));
				contentPath = null;
			}
			else
			{
				ActivePath.SetText(Locale.GetTranslationFormat("contentmanager.contentpath", relativeDirPath));
				contentPath = absolutePath;
			}

			UpdateSubmitButtonInteractable();
		}

		/// <summary>
		/// Submit needs a type, a changelog and no pending submit. World uploads also need a chosen
		/// savegame, a scenario name and a description, while other types need a content folder.
		/// Whitespace-only text counts as missing.
		/// </summary>
		private void UpdateSubmitButtonInteractable()
		{
			if (contentType == 0)
			{
				SubmitButton.interactable = false;
				return;
			}

			if (contentType == 6)
			{
				SubmitButton.interactable = !string.IsNullOrWhiteSpace(scenarioContentPath) &&
				                            !string.IsNullOrWhiteSpace(scenarioDescription) &&
				                            !string.IsNullOrWhiteSpace(scenarioName) &&
				                            !string.IsNullOrWhiteSpace(changeLog) &&
				                            !Manager.Callbacks.SubmitResult.IsActive();
				return;
			}
			
			SubmitButton.interactable = !string.IsNullOrWhiteSpace(contentPath) && 
			                            !string.IsNullOrWhiteSpace(changeLog) && !Manager.Callbacks.SubmitResult.IsActive();
		}
	}
}
