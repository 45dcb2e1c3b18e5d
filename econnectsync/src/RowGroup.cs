/*
 * One group of rows; ConnectionFiles puts each input file's full path in Extra and deletes it
 * later by that path.
 */
namespace econnect.sync
{
    public class RowGroup
    {
        public string Id { get; set; }

        public Rows Rows { get; set; }

        public string Extra { get; set; }
    }
}
