/*
 * Declares an empty internal class with no fields or methods.
 */
namespace SydeFen.Draleren
{
    internal class dummyOrderInput { }
}
