using System.Collections;

namespace TelreLin.Game.Menu;

/// <summary>
/// The rows of a box that offers a single answer, such as the OK under a message: a list of exactly
/// one label, so a box that only tells something takes it wherever a list of rows is asked for.
/// </summary>
/// <typeparam name="T">What the row shows, a string for the boxes of the menu.</typeparam>
public sealed class MenuLabel<T>(T label) : IReadOnlyList<T>
{
	/// <summary>Always one: the box has a single row.</summary>
	public int Count => 1;

	/// <summary>The label, which is row 0; any other row is out of range.</summary>
	public T this[int index] => index == 0 ? label : throw new ArgumentOutOfRangeException(nameof(index), index, "a label has only row 0");

	/// <summary>The label, once.</summary>
	public IEnumerator<T> GetEnumerator()
	{
		yield return label;
	}

	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
