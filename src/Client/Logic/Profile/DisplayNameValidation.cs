using System.Linq;
using System.Text.RegularExpressions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Resources;

namespace Shared.Client.Logic.Profile
{
    /// <summary>
    /// Checks a display name typed by the user. Letters, digits, spaces and ". - _ '" are allowed;
    /// surrounding spaces are dropped and inner runs of spaces become one.
    /// </summary>
    public static class DisplayNameValidation
    {
        public static bool Validate(string displayName, out string normalized, out ErrorMessage error)
        {
            normalized = Regex.Replace(displayName ?? "", @"\s+", " ").Trim();
            error = null;

            if (normalized.Length == 0)
            {
                error = new ErrorMessage(DisplayMessages.DisplayNameNotEmpty);
                return false;
            }

            if (!normalized.All(c => char.IsLetterOrDigit(c) || c == ' ' || ".-_'".Contains(c)))
            {
                error = new ErrorMessage(DisplayMessages.DisplayNameNoSpecialChar);
                return false;
            }

            return true;
        }
    }
}
