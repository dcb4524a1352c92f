/*
 * Item filter flags. ComboBuildable 0x17 is IsPlaceable, IsSolid, IsDecorative and
 * IsStockpileKnown. ComboDiggable 0x19 is IsPlaceable, IsDestructible and IsStockpileKnown.
 */
using System;
using Welremex;
using UnityEngine;
using Newtonsoft.Json;

namespace Shared
{
	[Flags]
	public enum EAreaItemSelectionFilter
	{
		None = 0x0,
		IsPlaceable = 0x1,
		IsSolid = 0x2,
		IsDecorative = 0x4,
		IsDestructible = 0x8,
		IsStockpileKnown = 0x10,
		Custom = 0x20,
		IsBuilderType = 0x40,
		ComboBuildable = 0x17,
		ComboDiggable = 0x19
	}
}
