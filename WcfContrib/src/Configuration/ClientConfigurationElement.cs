namespace WcfContrib.Configuration
{
	using System.Configuration;

	public class ClientConfigurationElement : ConfigurationElement
	{
		/// <summary>
		/// The default of each new client's ApplyBoosting.
		/// </summary>
		[ConfigurationProperty("applyBoosting", DefaultValue = false)]
		public bool ApplyBoosting
		{
			get { return (bool)this["applyBoosting"]; }
			set { this["applyBoosting"] = value; }
		}
	}
}
