/*
 * One configuration entry naming a type through its required "type" attribute, which also serves
 * as its key.
 */
namespace WcfContrib.Configuration
{
	using System.Configuration;

	public class TypeNameConfigurationElement : ConfigurationElement
	{
		[ConfigurationProperty("type", IsRequired = true, IsKey = true)]
		public string TypeName
		{
			get { return (string)this["type"]; }
			set { this["type"] = value; }
		}
	}
}
