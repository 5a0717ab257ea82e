/*
 * Runs the sign-in page's two paths: a browser-based Google sign-in, and an email/password form
 * that stays hidden until the user asks for it. Each handler disables its button and changes its
 * label while it awaits App.State, shows any exception message in ErrorText, and restores the
 * button in finally so it works again after a failure. A failed Google attempt also reveals the
 * email form as a fallback.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace Zenbevo.Views;

public sealed partial class SignInPage : Page
{
    public SignInPage()
    {
        this.InitializeComponent();
    }

    private async void GoogleSignIn_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // Disabling the button first stops a second click from starting another sign-in while the
        // first one is still awaited.
        GoogleSignInBtn.IsEnabled = false;
        GoogleSignInBtn.Content = "WAITING FOR BROWSER...";

        try
        {
            await App.State.SignInWithGoogleAsync();
        }
        catch (Exception ex)
        {
            ErrorText.Text = ex.Message;
            ErrorText.Visibility = Visibility.Visible;
            EmailSection.Visibility = Visibility.Visible;
        }
        finally
        {
            GoogleSignInBtn.IsEnabled = true;
            GoogleSignInBtn.Content = "SIGN IN WITH GOOGLE →";
        }
    }

    private void ShowEmail_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        EmailSection.Visibility = Visibility.Visible;
        ShowEmailBtn.Visibility = Visibility.Collapsed;
        EmailBox.Focus(FocusState.Programmatic);
    }

    private void PasswordBox_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == Windows.System.VirtualKey.Enter && SignInBtn.IsEnabled)
        {
            // Enter reuses the button handler, and like the button it does nothing while a sign-in
            // is pending; SignIn_Click reads only the text fields, not its sender or args.
            SignIn_Click(sender, e);
        }
    }

    private async void SignIn_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // Only the email is trimmed, so spaces in the password count.
        var email = EmailBox.Text.Trim();
        var password = PasswordBox.Password;

        // Blank fields return before any UI change, so pressing Enter on an empty form does
        // nothing and shows no error.
        if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
            return;

        SignInBtn.IsEnabled = false;
        SignInBtn.Content = "SIGNING IN...";
        // Any earlier error is hidden before the new attempt, so a stale message cannot remain
        // after this attempt succeeds.
        ErrorText.Visibility = Visibility.Collapsed;

        try
        {
            await App.State.SignInAsync(email, password);
            // The fields are cleared only on success; after a failure they keep their text so the
            // user can correct it.
            EmailBox.Text = "";
            PasswordBox.Password = "";
        }
        catch (Exception ex)
        {
            ErrorText.Text = ex.Message;
            ErrorText.Visibility = Visibility.Visible;
        }
        finally
        {
            SignInBtn.IsEnabled = true;
            SignInBtn.Content = "SIGN IN";
        }
    }
}
