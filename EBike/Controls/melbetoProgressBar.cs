/*
 * A ProgressBar subclass that adds nothing, giving it a separate type.
 */
using Xamarin.Forms;

namespace EBike.Controls
{
    public class melbetoProgressBar : ProgressBar
    {  
        public melbetoProgressBar()
        {
        }
    }
}
