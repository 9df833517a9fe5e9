/*
 * Exposes the settings table to Microsoft.Extensions.Configuration. The constructor builds one
 * context from the source's options, and Load copies all rows into Data and then signals a reload.
 */
using System;
using System.Linq;

using Peltara.Framework.EFCore;
using Peltara.Framework.QtPlayer.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace Peltara.Framework.QtPlayer.Configuration
{
    internal class PlayerConfigurationProvider : ConfigurationProvider
    {
        public PlayerConfigurationProvider(PlayerConfigurationSource playerConfigurationSource)
        {
            RemoveUnderlines = playerConfigurationSource.RemoveUnderlines;
            db = new ConfigDb(playerConfigurationSource.DbOptions);
        }

        private bool RemoveUnderlines { get; }
        private readonly ConfigDb db;

        public override void Load()
        {
            // Keys take the form "module:key", so each module acts as a configuration section.
            // Because keys ignore case, rows that differ only in case, or only in underscores when
            // those are stripped, make ToDictionary throw.
            Data = db.Settings.ToDictionary(GetKey, x => { return x.Value ?? x.DefaultValue; }, StringComparer.OrdinalIgnoreCase);
            OnReload();
        }

        private string GetKey(Setting x)
        {
            var res = $"{x.ModuleKey}:{x.Key}";
            if (RemoveUnderlines)
            {
                // Strips underscores from the module and the key alike, so "common:PROXY_USER"
                // becomes "common:PROXYUSER".
                return res.Replace("_", "");
            }
            else
            {
                return res;
            }
        }
    }
}
