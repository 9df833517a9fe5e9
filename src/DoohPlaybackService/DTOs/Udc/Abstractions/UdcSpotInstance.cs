/*
 * Holds one spot instance's targets, priority, conflict tags and category data, and finds the
 * block that contains this instance in a playlist XML. The lookup returns null when the SI element
 * or its block id is missing from the XML.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace DoohPlaybackService.DTOs.Udc.Abstractions
{
    public class UdcSpotInstance
    {
        public int SiId { get; set; }

        public Dictionary<string, int> TargetPlaytimesPerDay { get; set; }
        public int TargetPlaytimesSec { get; set; }
        public double TargetPlaytimesPercent { get; set; }
        public List<int> ConflictTagIds { get; set; }
        public int DoohPriority { get; set; }
        public List<CategoryGroup> CategoryGroups { get; set; }
        public List<UdcPsBlock> PsBlocks { get; set; }
        public int DurationSec { get; set; }

        public UdcPsBlock GetPsBlock(XmlNode playlistXml)
        {
            // The XPath matches the first SI element anywhere in the document whose spotInstanceID
            // attribute equals SiId.
            XmlNode spotInstanceXmlNode = playlistXml.SelectSingleNode($"//SI[@spotInstanceID='{SiId}']");
            if (spotInstanceXmlNode == null)
            {
                return null;
            }

            // The block is taken to be the element two levels above SI. If that element has no id
            // attribute, the method returns null.
            XmlNode psBlockNode = spotInstanceXmlNode.SelectSingleNode("../..");
            if (psBlockNode?.Attributes?["id"] == null)
            {
                return null;
            }

            // Convert.ToInt32 throws if the id is not an integer. A block id that is absent from
            // PsBlocks, or a null PsBlocks, gives a new block with Id 0 and no category groups
            // instead of null.
            var blockId = Convert.ToInt32(psBlockNode.Attributes["id"].Value);
            var result = PsBlocks?.FirstOrDefault(x => x.Id == blockId) ?? new UdcPsBlock
            {
                Id = 0,
                CategoryGroups = new List<CategoryGroup>()
            };

            return result;
        }
    }
}
