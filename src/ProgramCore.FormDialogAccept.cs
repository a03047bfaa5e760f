/*
 * Lets an action inside a form dialog close it as saved after it has already written the form's
 * values itself, so the dialog's closed callback runs as for a normal save.
 */
using System.Windows;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        public sealed partial class PatentWindow : Window
        {
            internal sealed partial class FormDialog : Window
            {
                /// <summary>
                /// Closes the dialog at once as accepted, without running Validate again. Closed
                /// has run by the time this returns, so the owner's handlers have already let go
                /// of the dialog.
                /// </summary>
                public void AcceptSaved()
                {
                    ShowError(null);
                    Finish(true);
                }
            }
        }
    }
}
