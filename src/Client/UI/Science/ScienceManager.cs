/*
 * Drives the research panel from the static array of researchable entries that the science data
 * manager registers after loading. On each frame Update checks the active group's science data
 * version. Only when the version changed does it let every researchable recompute its state, sort
 * the entries and place them into the Available, Completed or Unavailable list. SetClickedInstance
 * rebuilds the detail panel for one researchable from template objects, and OnSelectResearch sends
 * the research request for the selected entry to the server. The single panel instance is kept in
 * a static field for the static helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Client.Science;
using ColonySurvival.Client.Scenes.Ingame.FirstPerson;
using ColonySurvival.Client.UI.Ingame;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Client.UI.Science
{
	///<summary> Handles the UI for research display. </summary>
	public class ScienceManager : MonoBehaviour
	{
		private int? LastDataVersion; //used to tell us whether to refresh researchable list or not

		public GameObject prototype;
		public Transform contentAvailable, contentUnavailable, contentCompleted;
		public TextMeshProUGUI selectedKey;
		public TextMeshProUGUI selectedDescription;
		public ResearchableBehaviour selectedResearchBehaviour;
		public GameObject selectedResearchSelectButton;

		public ResearchableConditionHover conditionExample;
		public ResearchableBehaviour      dependencyExample;
		public GameObject                 dependencyHeader, dependencyGrid;
		public GameObject                 followupHeader, followupGrid;

		public ResearchableUnlockHover unlockExample;
		public GameObject              unlockHeader, unlockGrid;

		private List<GameObject> deletesOnRefresh;

		/// <summary>
		/// Number of Updates left before the scroll view jumps to the top. It is set to 2 when all
		/// lists were empty, as on the first fill, so the reset happens two Updates later.
		/// </summary>
		private int shouldResetScroll = 0;

		private static ScienceManager instance;

		/// <summary>
		/// Set by RegisterResearchables and cleared in OnDestroy. Update walks it once a science
		/// mask exists, so registration must happen before that.
		/// </summary>
		private static ResearchableUI[] madeResearchables = null;

		private void Start()
		{
			deletesOnRefresh = new List<GameObject>();
			LastDataVersion  = null;
			instance         = this;
		}

		private void OnEnable()
		{
			// Forces a full rebuild on the next Update after the panel is shown again.
			LastDataVersion = null;
			if (selectedResearchBehaviour != null && selectedResearchBehaviour.UsedResearchable != null)
				SetClickedInstance(selectedResearchBehaviour.UsedResearchable);
		}

		private void Update()
		{
			ColonyGroup activeGroup = GameManager.WorldContext.GetActiveGroup();
			if (activeGroup == null)
				return;
			
			ref var science = ref activeGroup.ScienceData;
			if (science.ScienceMask == null)
				return;

			if (selectedResearchSelectButton.activeSelf) //refresh button as needed
			{
				// Re-evaluated every frame, so the button follows live changes in the conditions
				// between data versions.
				if (this.selectedResearchBehaviour.UsedResearchable?.State == EResearchableState.Available)
				{
					bool conditionsMet = this.selectedResearchBehaviour.UsedResearchable.ConditionsAreMet;
					selectedResearchSelectButton.GetComponent<Button>().interactable = conditionsMet;
				}
			}

			int newVersion = science.DataVersion;
			if (shouldResetScroll > 0)
			{
				shouldResetScroll--;
				// A vertical scrollbar value of 1 is the top.
				if (shouldResetScroll == 0)
					contentAvailable.GetComponentInParent<ScrollRect>(true).verticalScrollbar.value = 1f;
			}

			if (LastDataVersion != null && LastDataVersion.Value == newVersion)
				return;

			LastDataVersion = newVersion;
			if (contentAvailable.childCount + contentUnavailable.childCount + contentCompleted.childCount == 0)
				shouldResetScroll = 2;

			for (int i = 0; i < madeResearchables.Length; i++)
			{
				var researchableUI = madeResearchables[i];
				var researchable = researchableUI.Researchable;

				// The research named welremex.trader is skipped here unless the network is
				// NetworkSteam, but it still goes through the sorting and placement below.
				if (ClientWrapper.Network is NetworkSteam == false && researchable.Name == "welremex.trader")
					continue;

				if (researchableUI.HasGameObject == false)
				{
					// UI objects are created lazily on the first rebuild that reaches each entry,
					// parented to the Available list.
					researchableUI.MakeObject(prototype, contentAvailable);
					madeResearchables[i] = researchableUI;
				}

				if (researchable.CheckState()) //true when state refreshes, should refresh
				{
					researchableUI.SetActive(researchable.State != EResearchableState.Hidden);
				}
			}

			// Running positions for each section after sorting: states Available, Complete,
			// Available become Available 0, Complete 0 and Available 1. Hidden and Unavailable
			// entries both go to the Unavailable section.
			int weightAvailable = 0, weightComplete = 0, weightUnavailable = 0;
			Array.Sort(madeResearchables);
			for (int i = 0; i < madeResearchables.Length; i++)
			{
				var researchableUI = madeResearchables[i];

				switch (researchableUI.Researchable.State)
				{
					case EResearchableState.Available:
						researchableUI.SetIndex(contentAvailable, weightAvailable++);
						break;
					case EResearchableState.Complete:
						researchableUI.SetIndex(contentCompleted, weightComplete++);
						break;
					default:
						researchableUI.SetIndex(contentUnavailable, weightUnavailable++);
						break;
				}
			}

			if (this.selectedResearchBehaviour.UsedResearchable == null) //pick another to highlight
			{
				for (int i = 0; i < madeResearchables.Length; i++) //pick first available
				{
					var res = madeResearchables[i].Researchable;
					if (res.State == EResearchableState.Available)
					{
						this.SetClickedInstance(res);
						break;
					}
				}

				if (this.selectedResearchBehaviour.UsedResearchable == null) //pick first available, even not available yet research we can already see
				{
					for (int i = 0; i < madeResearchables.Length; i++)
					{
						var res = madeResearchables[i].Researchable;
						if (res.State != EResearchableState.Hidden)
						{
							this.SetClickedInstance(res);
							break;
						}
					}
				}
			}

			// Runs after every data change so the detail panel shows the new state; it is skipped
			// if every researchable is hidden.
			if (this.selectedResearchBehaviour.UsedResearchable != null)
				this.SetClickedInstance(this.selectedResearchBehaviour.UsedResearchable);
		}

		private void OnDestroy()
		{
			// Drops the static entry array along with this panel; RegisterResearchables must run
			// again before a new panel updates.
			madeResearchables = null;
		}

		/// <summary>
		/// Rebuilds the detail panel for one researchable. Objects made for the previous selection
		/// are destroyed first, and every object created here is tracked in deletesOnRefresh for
		/// the next call.
		/// </summary>
		private void SetClickedInstance(Researchable researchable)
		{
			for (int i = 0; i < deletesOnRefresh.Count; i++)
			{
				UnityEngine.Object.Destroy(deletesOnRefresh[i]);
			}

			deletesOnRefresh.Clear();

			this.selectedKey.text = Welremex.UI.Localization.Locale.GetTranslation(researchable.TranslationKey);
			string descExtra      = Welremex.UI.Localization.Locale.GetTranslation(researchable.TranslationDescription);

			// Only the first ThreatIncrease unlock is used; its payload is scaled by 0.01, so 25
			// becomes 0.25, and passed to the threat text.
			if (researchable.RecipeUnlocks != null && researchable.RecipeUnlocks.Any(unlock => unlock.UnlockType == Shared.ScienceUnlockClient.EType.ThreatIncrease))
			{
				var recipeUnlocks = researchable.RecipeUnlocks;
				float percent = 0f;
				for (int j = 0; j < recipeUnlocks.Length; j++)
					if (recipeUnlocks[j].UnlockType == Shared.ScienceUnlockClient.EType.ThreatIncrease)
					{
						percent = recipeUnlocks[j].Payload * 0.01f;
						break;
					}

				descExtra += "\n<b><mark=#ff000033>"
				             + Welremex.UI.Localization.Locale.GetTranslationFormat("popup.inventory.science.threat", percent)
				             + "</b></mark>";
			}

			this.selectedDescription.text = descExtra;

			this.selectedResearchBehaviour.Set(researchable);

			// Clones the condition template beside the dependency grid at sibling index 1, so each
			// new row lands above the rows created before it.
			ResearchableConditionHover NewSlider()
			{
				var sliderObject = UnityEngine.Object.Instantiate(this.conditionExample.gameObject, this.dependencyGrid.transform.parent);
				sliderObject.transform.SetSiblingIndex(1);
				deletesOnRefresh.Add(sliderObject);
				return sliderObject.GetComponent<ResearchableConditionHover>();
			}

			var conditions = researchable.Conditions;
			if (conditions.Count > 0)
			{
				// Templates are switched on while cloning so the clones start active, then
				// switched off again; the dependency and unlock templates follow the same pattern.
				this.conditionExample.gameObject.SetActive(true);
				for (int i = 0; i < conditions.Count; i++)
				{
					// An item condition gets one row for each required item. Every other
					// condition, and an item condition with no items, gets a single row.
					if (conditions[i] is Researchable.ItemsCondition itemsCondition && itemsCondition.Requirements.Count > 0)
					{
						for (int j = 0; j < itemsCondition.Requirements.Count; j++)
						{
							NewSlider().SetCondition(researchable, itemsCondition, itemsCondition.Requirements[j].Type);
						}
					}
					else NewSlider().SetCondition(researchable, conditions[i]);
				}
				this.conditionExample.gameObject.SetActive(false);
			}

			var dependencies = researchable.DependsOn;
			bool hasDependencies      = dependencies.Length != 0;
			this.dependencyHeader.gameObject.SetActive(hasDependencies);
			this.dependencyGrid.gameObject.SetActive(hasDependencies);
			if (hasDependencies)
			{
				this.dependencyExample.gameObject.SetActive(true);
				for (int i = 0; i < dependencies.Length; i++)
				{
					var dependencyObject = UnityEngine.Object.Instantiate(this.dependencyExample.gameObject, this.dependencyGrid.transform);
					var behaviour = dependencyObject.GetComponent<ResearchableBehaviour>();
					behaviour.Set(dependencies[i].Researchable);
					deletesOnRefresh.Add(dependencyObject);
				}
				this.dependencyExample.gameObject.SetActive(false);
			}

			// Followups reuse the dependency template and leave out the trader research under the
			// same network check as Update.
			var followups = researchable.Followups;
			bool hasFollowups      = followups.Length != 0;
			this.followupHeader.gameObject.SetActive(hasFollowups);
			this.followupGrid.gameObject.SetActive(hasFollowups);
			if (hasFollowups)
			{
				this.dependencyExample.gameObject.SetActive(true);
				for (int i = 0; i < followups.Length; i++)
				{
					Researchable followupResearchable = followups[i].Researchable;
					if (ClientWrapper.Network is NetworkSteam == false && followupResearchable.Name == "welremex.trader")
						continue;
					var followupObject = UnityEngine.Object.Instantiate(this.dependencyExample.gameObject, this.followupGrid.transform);
					var behaviour = followupObject.GetComponent<ResearchableBehaviour>();
					behaviour.Set(followupResearchable);
					deletesOnRefresh.Add(followupObject);
				}

				this.dependencyExample.gameObject.SetActive(false);
			}

			var unlocks          = researchable.RecipeUnlocks;
			// Only NPCType and Recipe unlocks get tiles; other unlock types, such as the threat
			// increase, are left out of the grid.
			bool hasUnlocks      = unlocks != null && unlocks.Where(unlock => unlock.UnlockType == Shared.ScienceUnlockClient.EType.NPCType || unlock.UnlockType == Shared.ScienceUnlockClient.EType.Recipe).Any();
			this.unlockHeader.gameObject.SetActive(hasUnlocks);
			this.unlockGrid.gameObject.SetActive(hasUnlocks);
			if (hasUnlocks)
			{
				this.unlockExample.gameObject.SetActive(true);
				for (int i = 0; i < unlocks.Length; i++)
				{
					switch (unlocks[i].UnlockType)
					{
						case Shared.ScienceUnlockClient.EType.NPCType:
						case Shared.ScienceUnlockClient.EType.Recipe:
							var unlockObject = UnityEngine.Object.Instantiate(this.unlockExample.gameObject, this.unlockGrid.transform);
							deletesOnRefresh.Add(unlockObject);
							unlockObject.GetComponent<ResearchableUnlockHover>().SetUnlock(unlocks[i]);
							break;
						default:
							break;
					}
				}
				this.unlockExample.gameObject.SetActive(false);
			}

			// The select button is shown only for Available research and enabled only when all its
			// conditions are met.
			if (researchable.State == EResearchableState.Available)
			{
				bool conditionsMet = researchable.ConditionsAreMet;
				string textKey     = "popup.inventory.science.completeunlock";
				selectedResearchSelectButton.SetActive(true);
				selectedResearchSelectButton.GetComponent<Button>().interactable = conditionsMet;
				selectedResearchSelectButton.GetComponentInChildren<TextMeshProUGUI>().SetText(Welremex.UI.Localization.Locale.GetTranslation(textKey));
			}
			else selectedResearchSelectButton.SetActive(false);
		}

		/// <summary>
		/// Repeats the Available and conditions checks before sending a research request carrying
		/// the key index; nothing else changes locally.
		/// </summary>
		public void OnSelectResearch()
		{
			var researchable = SelectedResearchable;
			if (researchable.State != EResearchableState.Available || researchable.ConditionsAreMet == false)
				return;

			using (var writer = Welremex.ByteBuilder.Get())
			{
				writer.Write(Shared.Networking.ServerMessageType.ScienceRequest);
				writer.WriteVariable((uint)Shared.Networking.ScienceRequestType.ResearchRequest);
				writer.WriteVariable(researchable.Key.Index);
				ClientWrapper.Send(writer);
			}
		}

		public static void RegisterResearchables(Client.Science.ScienceManager manager)
		{
			madeResearchables = manager.ResearchableIndexToResearchMapping.Values.Select(res => new ResearchableUI(res)).ToArray();
		}

		public static void SetClicked(Researchable researchable)
		{
			if (instance != null)
				instance.SetClickedInstance(researchable);
		}

		/// <summary>
		/// Null when no panel instance exists.
		/// </summary>
		public static Researchable SelectedResearchable => instance?.selectedResearchBehaviour.UsedResearchable;
	}
}
