namespace WcfContrib.Extensions.Caching
{
    /// <summary>
    /// When a cached result expires.
    /// </summary>
    public enum OutputCachePolicy
    {
        /// <summary>
        /// The duration after the result was stored; a hit does not renew it.
        /// </summary>
        AbsoluteExpiration = 0
    }
}
