/*
 * Holds master data: categories, each with an int list of screens, and locations that point to a
 * parent by ParentId; both lists start empty rather than null.
 */
using System.Collections.Generic;

namespace DoohPlaybackService.DTOs;

public sealed class PlayerMasterDetails
{
    public List<Category> Categories { get; set; } = new();
    public List<Location> Locations { get; set; } = new();

    public class Category
    {
        public int Id { get; set; }
        public string? Name { get; set; }
        public List<int> Screens { get; set; } = new();
    }

    public class Location
    {
        public int Id { get; set; }
        public string? Name { get; set; }
        public int ParentId { get; set; }
    }
}
