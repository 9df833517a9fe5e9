/*
 * Registers the SQLite-backed player configuration source on a configuration builder in one call
 * and returns the same builder, so registrations can be chained.
 */
using Microsoft.Extensions.Configuration;


namespace Peltara.Extensions.Configuration.PlayerConfigDb
{
    public static class PlayerConfigurationExtensions
    {
        public static IConfigurationBuilder AddPlayerConfiguration(this IConfigurationBuilder builder, 
            string rootModuleKey = null,
            bool reloadOnChange = false,
            bool removeUnderlines = false,
            string connectionString = null,
            bool replaceDotWithColon = false)
        {
            // The arguments are passed in the source constructor's order. Optional is not passed,
            // so it stays false and Load throws when the database file is missing.
            var source = new PlayerConfigurationSource(rootModuleKey, removeUnderlines, connectionString, reloadOnChange, replaceDotWithColon);
            builder.Add(source);
            return builder;
        }
    }
}
