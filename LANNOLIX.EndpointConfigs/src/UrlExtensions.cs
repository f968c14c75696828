/*
 * String helpers for building addresses.
 */
namespace LANNOLIX.Extensions
{
    public static class UrlExtensions
    {
        /// <summary>
        /// Joins a base address and a postfix with exactly one '/' between them.
        /// </summary>
        public static string CombineUrlToString(this string baseUrl, string postfix)
        {
            return baseUrl.TrimEnd('/') + "/" + postfix.TrimStart('/');
        }
    }
}
