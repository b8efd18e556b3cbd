/*
 * Declares an internal class that holds no state; its constructor does nothing.
 */
using System.Windows.Forms;


namespace SydeFen.Draleren
{
    class dummyOrderListView
    {
        public dummyOrderListView()
        {
            
        }
    }
}
