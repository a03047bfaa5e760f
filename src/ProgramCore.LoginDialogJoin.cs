/*
 * The login-setup handler object keeps the settings dialog it serves, tells whether a draft is the
 * dialog's default account, and wires the "save and test login" action to the login test.
 */
using System;
using System.Windows;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        public sealed partial class PatentWindow : Window
        {
            internal sealed partial class LoginDialogHandlers
            {
                public FormDialog dialog;

                /// <summary>
                /// True for the draft whose profile is the dialog's current default account.
                /// </summary>
                internal bool IsDefaultProfileDraft(LoginProfileDraft d)
                {
                    return d.Profile.Id == dialog.DefaultLoginProfileId;
                }

                internal void OnTestLoginClicked(object sender, RoutedEventArgs e)
                {
                    LoginTestAccount();
                }
            }
        }
    }
}
