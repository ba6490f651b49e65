namespace Shared.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// A hash of the text that is the same in every process (string.GetHashCode is not).
        /// </summary>
        public static int GetStableHashCode(this string text)
        {
            unchecked
            {
                var hash = 23;
                foreach (var c in text ?? string.Empty)
                {
                    hash = hash * 31 + c;
                }

                return hash;
            }
        }
    }
}
