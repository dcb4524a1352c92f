/*
 * Bit flags, so FirstPerson and EscapeMenu can be set together; None is zero.
 */
using ColonySurvival;
using System;
using Welremex;
using UnityEngine;
using Newtonsoft.Json;

namespace ColonySurvival.Client.Scenes.Ingame.FirstPerson
{
	[Flags]
	public enum SceneStateIngame
	{
		None = 0x0,
		FirstPerson = 0x1,
		EscapeMenu = 0x2
	}
}
