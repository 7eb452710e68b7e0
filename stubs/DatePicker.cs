// Stand-in for the date picker control (EclipseWebSolutions.DatePicker.DatePicker): a text box in
// which the date is typed.
namespace EclipseWebSolutions.DatePicker
{
    using System.Web.UI.WebControls;

    public class DatePicker : CompositeControl
    {
        public TextBox txtDate = new TextBox { ID = "txtDate" };

        protected override void CreateChildControls()
        {
            Controls.Add(txtDate);
        }
    }
}
