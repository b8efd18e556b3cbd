/*
 * Declares an internal class whose only member is an empty constructor.
 */
namespace SydeFen.Draleren
{
    internal class dummyOrderGroups
    {
        public dummyOrderGroups() { }
    }
}
