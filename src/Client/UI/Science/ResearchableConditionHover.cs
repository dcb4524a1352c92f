using Client.Science;
using ColonySurvival.Client.UI.Ingame;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Client.UI.Science
{
	/// <summary>
	/// One row of a researchable's conditions: a progress bar with the current and required amount,
	/// refreshed every frame since stockpile, colonists and points change without a DataVersion
	/// bump. Hovering shows the condition's tooltip.
	/// </summary>
	public class ResearchableConditionHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
	{
		public Slider progress;
		public TextMeshProUGUI label;
		public RawImage icon;

		private Researchable researchable;
		private Researchable.BaseScienceCondition condition;
		private ushort requirementType;
		private int? hoverVersion;

		/// <summary>
		/// A row for one required item type of an items condition.
		/// </summary>
		public void SetCondition(Researchable researchable, Researchable.ItemsCondition condition, ushort requirementType)
		{
			this.researchable = researchable;
			this.condition = condition;
			this.requirementType = requirementType;
			SetIcon(ItemTypesClient.GetIconByType(requirementType));
			Refresh();
		}

		public void SetCondition(Researchable researchable, Researchable.BaseScienceCondition condition)
		{
			this.researchable = researchable;
			this.condition = condition;
			requirementType = 0;
			SetIcon(null);
			Refresh();
		}

		private void SetIcon(Texture texture)
		{
			if (icon == null)
				return;
			icon.texture = texture;
			icon.gameObject.SetActive(texture != null);
		}

		private void Update()
		{
			if (condition != null)
				Refresh();
		}

		private void Refresh()
		{
			long current, required;
			switch (condition)
			{
				case Researchable.ItemsCondition items:
					current = GameManager.WorldContext.GetActiveGroup()?.Stockpile.GetAmount(requirementType) ?? 0;
					required = 0;
					for (int i = 0; i < items.Requirements.Count; i++)
					{
						if (items.Requirements[i].Type == requirementType)
						{
							required = items.Requirements[i].Amount;
							break;
						}
					}
					break;
				case Researchable.ColonistCountCondition colonists:
					current = colonists.Current;
					required = colonists.Threshold;
					break;
				case Researchable.ColonyPointRequirement points:
					current = points.Current;
					required = points.Points;
					break;
				default:
					current = required = condition.IsMet(researchable.Key) ? 1 : 0;
					break;
			}
			// A requirement of zero counts as met; e.g. 30 of 120 gives 0.25.
			if (progress != null)
				progress.value = required <= 0 ? 1f : Mathf.Clamp01((float)current / required);
			if (label != null)
				label.SetText($"{current} / {required}");
		}

		public void OnPointerEnter(PointerEventData eventData)
		{
			if (condition == null)
				return;
			hoverVersion = condition is Researchable.ItemsCondition items
				? InventoryHover.SetCondition(researchable, items, requirementType)
				: InventoryHover.SetCondition(researchable, condition);
		}

		public void OnPointerExit(PointerEventData eventData)
		{
			if (hoverVersion != null)
			{
				InventoryHover.ResetHover(hoverVersion);
				hoverVersion = null;
			}
		}

		private void OnDisable()
		{
			OnPointerExit(null);
		}
	}
}
