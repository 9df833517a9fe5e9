/*
 * Registers the player settings database as a configuration source, passing whether to strip
 * underscores from keys and which context options to use.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace Peltara.Framework.QtPlayer.Configuration
{
    public static class PlayerConfigurationExtensions
    {
        
        public static IConfigurationBuilder AddPlayerConfiguration(this IConfigurationBuilder builder, bool removeUnderlines = false, DbContextOptions dbContextOptions = null)
        {
            var src = new PlayerConfigurationSource(removeUnderlines, dbContextOptions);
            builder.Add(src);
            
            return builder;
        }
        
    }
}
