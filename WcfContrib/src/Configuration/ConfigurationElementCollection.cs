/*
 * Lets a configuration collection of T elements be written by supplying only a typed key method.
 * New elements are built with T's parameterless constructor, and enumeration yields the elements
 * typed as T.
 */
namespace WcfContrib.Configuration
{
	using System.Collections.Generic;
	using System.Configuration;
	using System.Linq;

	/// <summary>
	/// A configuration collection of elements of type T.
	/// </summary>
	public abstract class ConfigurationElementCollection<T> : ConfigurationElementCollection, IEnumerable<T>
		where T : ConfigurationElement, new()
	{
		protected abstract object GetElementKey(T element);

		protected override ConfigurationElement CreateNewElement()
		{
			return new T();
		}

		protected override object GetElementKey(ConfigurationElement element)
		{
			return GetElementKey((T)element);
		}

		public new IEnumerator<T> GetEnumerator()
		{
			// OfType skips any element that is not a T.
			return this.OfType<T>().GetEnumerator();
		}
	}
}
