namespace MiraRen
{
	/// <summary>
	/// A box that carries a value out of a dialog.
	/// </summary>
	public class Wrapper<T>
	{
		public T Value;

		public Wrapper(T value)
		{
			Value = value;
		}
	}
}
