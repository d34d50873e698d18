using System.Net.Mail;

namespace SyvaRo.Models
{
    /// <summary>
    /// Checks the login form before it is sent. The server judges the password itself, so only an
    /// empty one is refused here.
    /// </summary>
    public static class FormValidator
    {
        public static bool ValidateEmail(string text, out string errorText)
        {
            errorText = string.Empty;
            string email = text?.Trim() ?? string.Empty;

            if (email.Length == 0)
            {
                errorText = "* Email address is required.";
                return false;
            }

            // MailAddress also accepts "Name <a@b.c>", so the parsed address must be the whole text.
            if (!MailAddress.TryCreate(email, out MailAddress address) || address.Address != email || !address.Host.Contains('.'))
            {
                errorText = "* Enter a valid email address.";
                return false;
            }

            return true;
        }

        public static bool ValidatePassword(string text, out string errorText)
        {
            errorText = string.Empty;

            if (string.IsNullOrEmpty(text))
            {
                errorText = "* Password is required.";
                return false;
            }

            return true;
        }
    }
}
