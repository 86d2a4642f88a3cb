/*
 * Declares an internal class Util that has no members.
 */
namespace ValroTec.Util
{
    class Util
    {
       
    }
}
