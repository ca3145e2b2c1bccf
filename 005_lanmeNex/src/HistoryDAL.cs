/*
 * Get gives every caller a null Printer array, so callers must handle null.
 */
using galbeVex;

namespace lanmeNex
{
    public class HistoryDAL
    {
        public Printer[] Get()
        {
            return null;
        }
    }
}
