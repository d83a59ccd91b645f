/*
 * A configuration element for services that declares no properties.
 */
namespace WcfContrib.Configuration
{
	using System.Configuration;

	public class ServicesConfigurationElement : ConfigurationElement
	{
	}
}
