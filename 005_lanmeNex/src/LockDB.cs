/*
 * LockDB is declared as a public class with no members.
 */
using epsLog;
using galbeVex;

namespace lanmeNex
{
    public class LockDB
    {
    }
}
