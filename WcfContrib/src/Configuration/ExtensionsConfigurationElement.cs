namespace WcfContrib.Configuration
{
	using System;
	using System.Collections.Generic;
	using System.Configuration;
	using System.Linq;

	/// <summary>
	/// The extension types, listed as &lt;add type="..."/&gt;. Each is made once and used where it
	/// fits: a client channel handler joins every client, an error context handler every service.
	/// </summary>
	public class ExtensionsConfigurationElement : ConfigurationElement
	{
		private List<object> extensions;

		[ConfigurationProperty("", IsDefaultCollection = true)]
		public TypeNamesConfigurationCollection Types
		{
			get { return (TypeNamesConfigurationCollection)this[""]; }
		}

		internal IEnumerable<T> GetExtensions<T>()
		{
			if (extensions == null)
			{
				extensions = Types.Select(e => CreateExtension(e.TypeName)).ToList();
			}
			return extensions.OfType<T>();
		}

		private static object CreateExtension(string typeName)
		{
			var type = Type.GetType(typeName);
			if (type == null)
			{
				throw new ConfigurationErrorsException(string.Format("The extension type '{0}' could not be loaded.", typeName));
			}
			return Activator.CreateInstance(type, true);
		}
	}
}
