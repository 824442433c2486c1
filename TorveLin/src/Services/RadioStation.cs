/*
 * Holds one radio stream's name, URL and category, with a category-prefixed label for lists.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorveLin.Services
{
    public class RadioStation
    {
        public string Name { get; set; } = "";
        public string StreamUrl { get; set; } = "";
        public string Category { get; set; } = "Genel";

        /// <summary>
        /// Example: "Genel | Station"; a blank category falls back to the name alone.
        /// </summary>
        public override string ToString()
        {
            if (!string.IsNullOrWhiteSpace(Category))
            {
                return $"{Category} | {Name}";
            }
            return Name;
        }
    }
}
