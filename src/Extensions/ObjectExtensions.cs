namespace Shared.Extensions
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// The class name of an object for logs; "null" when there is none.
        /// </summary>
        public static string PrintClassName(this object o)
        {
            return o?.GetType().Name ?? "null";
        }
    }
}
