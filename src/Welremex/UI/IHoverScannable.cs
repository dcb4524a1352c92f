/*
 * Hover callbacks in which begin and stay receive a context and end receives none.
 */
using Welremex;
using UnityEngine;
using Newtonsoft.Json;

namespace Welremex.UI
{
	public interface IHoverScannable
	{
		void OnBeginHover(HoverScannerContext context);

		void OnStayHover(HoverScannerContext context);

		void OnEndHover();
	}
}
