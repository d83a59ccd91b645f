/*
 * Exposes the wcfContrib configuration section, with client, services and extensions child
 * elements, and caches it in a static field. GetSection reads it through ConfigurationManager on
 * first use and falls back to a new empty instance when it is missing or of another type, so
 * callers never receive null.
 */
namespace WcfContrib.Configuration
{
	using System.Configuration;

	public class WcfContribConfigurationSection : ConfigurationSection
	{
		private const string DefaultSectionName = "wcfContrib";

		private static WcfContribConfigurationSection section;

		/// <summary>
		/// Gets the configuration section.
		/// </summary>
		/// <returns>
		/// An instance of the <see cref="WcfContribConfigurationSection"/> class.
		/// </returns>
		public static WcfContribConfigurationSection GetSection()
		{
			if (section == null)
			{
				section = ConfigurationManager.GetSection(DefaultSectionName) 
					as WcfContribConfigurationSection;

				// The as cast also gives null when the section is declared with a different
				// handler type.
				if (section == null)
				{
					section = new WcfContribConfigurationSection();
				}
			}

			return section;
		}

		[ConfigurationProperty("client")]
		public ClientConfigurationElement Client
		{
			get { return (ClientConfigurationElement)this["client"]; }
			set { this["client"] = value; }
		}

		[ConfigurationProperty("services")]
		public ServicesConfigurationElement Services
		{
			get { return (ServicesConfigurationElement)this["services"]; }
			set { this["services"] = value; }
		}

		[ConfigurationProperty("extensions")]
		public ExtensionsConfigurationElement Extensions
		{
			get { return (ExtensionsConfigurationElement)this["extensions"]; }
			set { this["extensions"] = value; }
		}
	}
}
