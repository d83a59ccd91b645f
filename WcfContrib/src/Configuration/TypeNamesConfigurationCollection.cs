/*
 * Keys each type-name element by its TypeName string, so entries are identified by type name.
 */
namespace WcfContrib.Configuration
{
	using System.Configuration;

	public class TypeNamesConfigurationCollection : ConfigurationElementCollection<TypeNameConfigurationElement>
	{
		protected override object GetElementKey(TypeNameConfigurationElement element)
		{
			return element.TypeName;
		}
	}
}
