/*
 * Code-behind for a Xamarin.Forms page whose layout comes from compiled XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlviNo
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class IOSTest : ContentPage
    {
        public IOSTest()
        {
            // Builds the XAML-declared controls; they're unavailable before this call.
            InitializeComponent();
        }
    }
}
