/*
 * Hover data for scannables: the scanner, the hit object and two elapsed-second timers.
 */
using Welremex;
using UnityEngine;
using Newtonsoft.Json;

namespace Welremex.UI
{
	public struct HoverScannerContext
	{
		public HoverScanner Scanner;

		public GameObject HitObject;

		public float SecondsSinceStartHover;

		public float SecondsSinceStartHitObject;
	}
}
