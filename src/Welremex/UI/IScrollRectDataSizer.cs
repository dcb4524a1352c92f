/*
 * Per-entry sizing and binding: a height for a given width, applying data and resetting an
 * instance.
 */
using UnityEngine;

namespace Welremex.UI
{
	public interface IScrollRectDataSizer<TData>
	{
		float GetHeight(TData data, float width);

		void ApplyData(GameObject instance, int dataIndex, TData data);

		void Reset(GameObject instance, int dataIndex, TData data);
	}
}
