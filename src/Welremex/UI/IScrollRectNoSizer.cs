/*
 * Data operations for a scrolling list: capacity, clear, count, remove, append, a ref-returning
 * edit start with a matching finish, and scroll to top.
 */
namespace Welremex.UI
{
	public interface IScrollRectNoSizer<TData>
	{
		void SetCapacity(int newCapacity);

		void Clear();

		int GetEntryCount();

		void RemoveAt(int idx);

		void AppendEntry(TData data);

		ref TData EntryStartEdit(int idx);

		void EntryFinishEdit(int idx);

		void ScrollToTop();
	}
}
