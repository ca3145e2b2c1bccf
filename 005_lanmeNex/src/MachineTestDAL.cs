/*
 * MachineTestDAL is declared as a public class with no members.
 */
using galbeVex;

namespace lanmeNex
{
    public class MachineTestDAL
    {
    }
}
