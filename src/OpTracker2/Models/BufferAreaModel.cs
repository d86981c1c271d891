/*
 * SQLite row that caches a buffered geometry under its Name, with a source hash and the buffer
 * size.
 */
using SQLite;

namespace OpTracker2.Models
{
    public class BufferAreaModel
    {
        [PrimaryKey]
        public string Name { get; set; }
        public string SourceGeometryHash { get; set; }
        public string BufferedAreaGeometry { get; set; }
        public double BufferSize { get; set; }
    }
}
