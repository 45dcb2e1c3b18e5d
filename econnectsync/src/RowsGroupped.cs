/*
 * A list of RowGroup; ConnectionFiles.ExecuteInput builds it with one group for each input file it
 * reads.
 */
using System.Collections.Generic;

namespace econnect.sync
{
    public class RowsGroupped : List<RowGroup>
    {
        public RowsGroupped() :
            base()
        {
        }

        public RowsGroupped(RowsGroupped other) :
            base(other)
        {
        }
    }
}
